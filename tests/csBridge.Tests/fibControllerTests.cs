/*
 * Tests run fibController's Main, either in-process on a task connected over a loopback TCP socket
 * or as a child process over its standard streams. Each test sends JavaMessage frames and checks
 * the decoded replies. Every frame goes out as a big-endian 4-byte length followed by the bytes
 * from toByteArray, and each reply is read back the same way. Expected payloads are built with
 * bigEndian, which writes a tag and a value the same way the controller encodes its output. A
 * Connection keeps the reader, writer and Main task for one socket, so requests sent on it share
 * one controller's state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace csBridge {
	public class fibControllerTests {
		// fibController.Main on a task, connected over TCP to a loopback port, as the host runs it with PORT.
		private class Connection {
			public Task main;
			public BinaryReader br;
			public BinaryWriter bw;

			public Connection() {
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				string port = ((IPEndPoint) listener.LocalEndpoint).Port.ToString();
				// Main is non-public and static, so it is found by reflection and called with the
				// port as its only argument, the same way a host passes it.
				MethodInfo mainMethod = typeof(fibController).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
				main = Task.Run(() => mainMethod.Invoke(null, new object[] { new string[] { port } }));
				NetworkStream stream = listener.AcceptTcpClient().GetStream();
				// With a ten-second read timeout, a reply that never arrives makes the test fail
				// instead of hanging.
				stream.ReadTimeout = 10000;
				// Only one connection is needed, so the listener stops once the controller has
				// connected.
				listener.Stop();
				br = new BinaryReader(stream);
				bw = new BinaryWriter(stream);
			}

			public JavaMessage send(JavaMessage request) {
				return converse(br, bw, request);
			}
		}

		private static JavaMessage converse(BinaryReader br, BinaryWriter bw, JavaMessage request) {
			byte[] frame = request.toByteArray();
			bw.Write(IPAddress.HostToNetworkOrder(frame.Length));
			bw.Write(frame);
			bw.Flush();
			byte[] reply = br.ReadBytes(IPAddress.NetworkToHostOrder(br.ReadInt32()));
			JavaMessage decoded = new JavaMessage(reply);
			// Encoding the decoded reply again must give back exactly the received bytes, so every
			// exchange also checks that JavaMessage round-trips the controller's output.
			Assert.Equal(reply, decoded.toByteArray());
			return decoded;
		}

		private static JavaMessage message(int type, string streamID, string description, byte[] input) {
			JavaMessage jm = new JavaMessage(type);
			jm.setStreamID(streamID);
			jm.setDescription(description);
			jm.setInput(input);
			return jm;
		}

		/// <summary>
		/// A long becomes 8 big-endian bytes and a string its UTF-8 bytes with no length prefix, so
		/// a string's length must be passed as its own int. Anything else is cast to int, giving 4
		/// big-endian bytes, which is how the ControlMessage tags are written.
		/// </summary>
		private static byte[] bigEndian(params object[] values) {
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			foreach (object value in values) {
				if (value is long) {
					bw.Write(IPAddress.HostToNetworkOrder((long) value));
				} else if (value is string) {
					bw.Write(Encoding.UTF8.GetBytes((string) value));
				} else {
					bw.Write(IPAddress.HostToNetworkOrder((int) value));
				}
			}
			return ms.ToArray();
		}

		private static JavaMessage initialize(Connection c) {
			return c.send(message(ControlMessage.INITIALIZE, "stream-A", "first", new byte[0]));
		}

		[Fact]
		public void initializeOverTcpAnswersInitializedStatus() {
			JavaMessage reply = initialize(new Connection());
			Assert.Equal(ControlMessage.STATUS, reply.getMessageType());
			Assert.Equal(bigEndian(ControlMessage.STRING, 11, "INITIALIZED"), reply.getOutput());
			Assert.Equal("stream-A", reply.getStreamID());
			Assert.Equal("first", reply.getDescription());
		}

		[Fact]
		public void initializeOverStandardStreamsAnswersOnStandardOutput() {
			ProcessStartInfo psi = new ProcessStartInfo("dotnet");
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "fibController.dll"));
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			// Standard error is redirected as well, so the child's diagnostics don't reach the
			// test output.
			psi.RedirectStandardError = true;
			using (Process child = Process.Start(psi)) {
				try {
					JavaMessage reply = converse(new BinaryReader(child.StandardOutput.BaseStream), new BinaryWriter(child.StandardInput.BaseStream), message(ControlMessage.INITIALIZE, "stream-A", "first", new byte[0]));
					Assert.Equal(bigEndian(ControlMessage.STRING, 11, "INITIALIZED"), reply.getOutput());
					Assert.Equal("stream-A", reply.getStreamID());
				} finally {
					// The child is killed in finally so it doesn't outlive the test when an
					// assertion or read fails.
					child.Kill();
				}
			}
		}

		[Fact]
		public void startStopComputesFibonacciOfLongInputAndFailsOtherwise() {
			Connection c = new Connection();
			initialize(c);
			// The request names stream "other", yet the reply below carries "stream-A", the ID
			// given at INITIALIZE.
			JavaMessage reply = c.send(message(ControlMessage.START_STOP, "other", "", bigEndian(ControlMessage.LONG, 10L)));
			Assert.Equal(ControlMessage.RESULTS, reply.getMessageType());
			// Only the first 16 bytes are fixed: the LONG tag, 89 for input 10, and a second LONG
			// tag. The length check after this asserts that a further 8-byte value follows without
			// checking what it is.
			Assert.Equal(bigEndian(ControlMessage.LONG, 89L, ControlMessage.LONG), reply.getOutput()[..16]);
			Assert.Equal(24, reply.getOutput().Length);
			Assert.Equal(bigEndian(ControlMessage.LONG, 10L), reply.getInput());
			Assert.Equal("stream-A", reply.getStreamID());
			Assert.Equal("COMPLETED", reply.getDescription());

			// A STRING input instead of a LONG one gives FAILED, and the output starts with LONG
			// -1.
			reply = c.send(message(ControlMessage.START_STOP, "stream-A", "", bigEndian(ControlMessage.STRING, 1, "x")));
			Assert.Equal("FAILED", reply.getDescription());
			Assert.Equal(bigEndian(ControlMessage.LONG, -1L), reply.getOutput()[..12]);
		}

		[Fact]
		public void dataEchoesInputAsOutputAcrossSeveralChunks() {
			byte[] input = new byte[9000];
			// The seed is fixed so the 9000 input bytes are the same on every run.
			new Random(1).NextBytes(input);
			JavaMessage reply = new Connection().send(message(ControlMessage.DATA, "stream-B", "echo", input));
			Assert.Equal(ControlMessage.RESULTS, reply.getMessageType());
			Assert.Equal(input, reply.getOutput());
			Assert.Empty(reply.getInput());
			Assert.Equal("stream-B", reply.getStreamID());
			Assert.Equal("echo", reply.getDescription());
		}

		[Fact]
		public void statusAndOtherTypesAnswerCurrentStatus() {
			Connection c = new Connection();
			initialize(c);
			JavaMessage reply = c.send(message(ControlMessage.STATUS, "stream-A", "", new byte[0]));
			Assert.Equal(ControlMessage.STATUS, reply.getMessageType());
			Assert.Equal(bigEndian(ControlMessage.STRING, 11, "INITIALIZED"), reply.getOutput());
			c.send(message(ControlMessage.START_STOP, "stream-A", "", bigEndian(ControlMessage.LONG, 5L)));
			// PAUSE_RESUME gets a STATUS reply, which reports COMPLETED left by the START_STOP
			// just before.
			reply = c.send(message(ControlMessage.PAUSE_RESUME, "stream-A", "", new byte[0]));
			Assert.Equal(ControlMessage.STATUS, reply.getMessageType());
			Assert.Equal(bigEndian(ControlMessage.STRING, 9, "COMPLETED"), reply.getOutput());
		}

		[Fact]
		public void negativeFrameOrFieldLengthThrowsInvalidData() {
			Connection c = new Connection();
			c.bw.Write(IPAddress.HostToNetworkOrder(-5));
			c.bw.Flush();
			// Main fails on the negative length. Task.Wait wraps that failure in an
			// AggregateException, whose inner exception is the TargetInvocationException raised by
			// MethodInfo.Invoke, and that one holds the InvalidDataException.
			AggregateException e = Assert.Throws<AggregateException>(() => c.main.Wait(10000));
			Assert.IsType<InvalidDataException>(e.InnerException.InnerException);

			byte[] frame = message(ControlMessage.DATA, "s", "d", new byte[3]).toByteArray();
			// Byte 7 of the encoded frame is overwritten with the frame's own length cast to a
			// byte, and decoding the changed frame must throw InvalidDataException.
			frame[7] = (byte) frame.Length;
			Assert.Throws<InvalidDataException>(() => new JavaMessage(frame));
		}
	}
}
