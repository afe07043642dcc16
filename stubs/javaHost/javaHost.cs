// Stand-in for the Java host, which is not part of this project: it starts fibController
// as a child process and drives it with JavaMessage frames, over the child's standard
// streams, or with --socket over a TCP connection that the program opens to a loopback port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace csBridge {
	class javaHost {
		static void Main(string[] args) {
			bool socket = args.Length > 0 && args[0] == "--socket";
			ProcessStartInfo psi = new ProcessStartInfo("dotnet");
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "fibController.dll"));
			psi.RedirectStandardInput = !socket;
			psi.RedirectStandardOutput = !socket;
			Stream fromProgram;
			Stream toProgram;
			Process child;
			if (socket) {
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				psi.ArgumentList.Add(((IPEndPoint) listener.LocalEndpoint).Port.ToString());
				child = Process.Start(psi);
				fromProgram = toProgram = listener.AcceptTcpClient().GetStream();
				listener.Stop();
			} else {
				child = Process.Start(psi);
				fromProgram = child.StandardOutput.BaseStream;
				toProgram = child.StandardInput.BaseStream;
			}
			BinaryReader br = new BinaryReader(fromProgram);
			BinaryWriter bw = new BinaryWriter(toProgram);

			converse(br, bw, request(ControlMessage.INITIALIZE, "first", new byte[0]));
			for (int i = socket ? 1 : 0; i < args.Length; i++) {
				long n;
				byte[] input = long.TryParse(args[i], out n) ? tagged(ControlMessage.LONG, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(n))) : tagged(ControlMessage.STRING, Encoding.UTF8.GetBytes(args[i]));
				converse(br, bw, request(ControlMessage.START_STOP, "", input));
			}
			converse(br, bw, request(ControlMessage.DATA, "echo", new byte[] { 1, 2, 3 }));
			converse(br, bw, request(ControlMessage.STATUS, "", new byte[0]));

			child.Kill();
			child.WaitForExit();
		}

		private static JavaMessage request(int type, string description, byte[] input) {
			JavaMessage jm = new JavaMessage(type);
			jm.setStreamID("stream-A");
			jm.setDescription(description);
			jm.setInput(input);
			return jm;
		}

		private static byte[] tagged(int tag, byte[] value) {
			List<byte> bytes = new List<byte>(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(tag)));
			if (tag == ControlMessage.STRING) {
				bytes.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value.Length)));
			}
			bytes.AddRange(value);
			return bytes.ToArray();
		}

		private static void converse(BinaryReader br, BinaryWriter bw, JavaMessage request) {
			byte[] frame = request.toByteArray();
			bw.Write(IPAddress.HostToNetworkOrder(frame.Length));
			bw.Write(frame);
			bw.Flush();
			JavaMessage reply = new JavaMessage(br.ReadBytes(IPAddress.NetworkToHostOrder(br.ReadInt32())));
			string type = Array.Find(typeof(ControlMessage).GetFields(), f => (int) f.GetValue(null) == reply.getMessageType()).Name;
			Console.WriteLine(type + ", stream ID " + reply.getStreamID() + ", description " + reply.getDescription() + ", output " + values(reply.getOutput()));
		}

		private static string values(byte[] output) {
			BinaryReader br = new BinaryReader(new MemoryStream(output));
			List<string> parts = new List<string>();
			while (br.BaseStream.Position + 4 <= output.Length) {
				int tag = IPAddress.NetworkToHostOrder(br.ReadInt32());
				if (tag == ControlMessage.LONG) {
					parts.Add(IPAddress.NetworkToHostOrder(br.ReadInt64()).ToString());
				} else if (tag == ControlMessage.STRING) {
					parts.Add(Encoding.UTF8.GetString(br.ReadBytes(IPAddress.NetworkToHostOrder(br.ReadInt32()))));
				} else {
					br.BaseStream.Position -= 4;
					break;
				}
			}
			byte[] rest = br.ReadBytes(output.Length);
			if (rest.Length > 0) {
				parts.Add(BitConverter.ToString(rest));
			}
			return "[" + string.Join(", ", parts) + "]";
		}
	}
}
