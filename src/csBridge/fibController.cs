/*
 * Serves requests over stdin/stdout, or over a localhost TCP port given as the first argument, and
 * answers each request with one reply. Each frame is a big-endian int32 byte count followed by a
 * serialized JavaMessage. INITIALIZE creates the fibWrapper that START_STOP and the status replies
 * use, so it must come before them. DATA echoes its input back as output in a RESULTS message.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace csBridge {
	class fibController {
		static void Main(string[] args) {
			Stopwatch sw = new Stopwatch();
			BinaryReader br;
			BinaryWriter bw;
			
			if (args.Length < 1) {
				Stream stdin = Console.OpenStandardInput();
				br = new BinaryReader(stdin);
				Stream stdout = Console.OpenStandardOutput();
				bw = new BinaryWriter (stdout);
			} else {
				Console.Error.WriteLine("Using Sockets");
				Console.Error.Flush();
				int port = Convert.ToInt32(args[0]);
			    TcpClient client = new TcpClient("localhost", port);
			    NetworkStream ns = client.GetStream();
				br = new BinaryReader(ns);
				bw = new BinaryWriter(ns);
			}
			
		    
		    JavaMessage outgoing;
			fibWrapper fw = null;
		    bool running = true;
		    
		    while (running) {
		    	Console.Error.WriteLine("Wating for input");
		    	Console.Error.Flush();
				// ReadInt32 throws EndOfStreamException once the peer closes the stream, which
				// ends the loop by exception.
				int length = br.ReadInt32();
				length = IPAddress.NetworkToHostOrder(length);
				if (length < 0) {
					throw new InvalidDataException("Negative message length");
				}
				byte[] full = readFrame(br, length);
				
				JavaMessage jm = new JavaMessage(full);
				int type = jm.getMessageType();
				
				switch(type) {
					case ControlMessage.INITIALIZE:
						Console.Error.WriteLine("initializing");
						Console.Error.Flush();
						fw = new fibWrapper(jm);
						outgoing = genStatusMessage(fw, jm);
						break;
					case ControlMessage.START_STOP:
						Console.Error.WriteLine("START_STOP command");
						string status = fw.getStatus();
						if (status.Equals("RUNNING")) {
							fw.stop();
							running = false;
							outgoing = genStatusMessage(fw, jm);
						} else {
							sw.Start();
							fw.run(jm);
							sw.Stop();
							TimeSpan ts = sw.Elapsed;
							// Elapsed time is truncated to whole seconds, so a 2500 ms run reports
							// 2.
							long seconds = (long) (ts.TotalMilliseconds/1000.0);
							// Resetting lets the next run start timing from zero.
							sw.Reset();
							outgoing = fw.getResults(seconds);
							Console.Error.WriteLine("Run completed");
							Console.Error.Flush();
						}
						break;
					case ControlMessage.DATA:
						Console.Error.WriteLine("DATA command");
						outgoing = new JavaMessage(ControlMessage.RESULTS);
						// DATA needs no wrapper, so it works before INITIALIZE.
						outgoing.setOutput(jm.getInput());
						outgoing.setInput(new byte[0]);
						outgoing.setStreamID(jm.getStreamID());
						outgoing.setDescription(jm.getDescription());
						break;
					default:
						outgoing = genStatusMessage(fw, jm);
						break;
				}
				
				// Replies use the same framing as requests: the byte count first, then the body.
				byte[] ret = outgoing.toByteArray();
				int rlength = IPAddress.HostToNetworkOrder(ret.Length);
				bw.Write(rlength);
				bw.Write(ret);
				bw.Flush();
			}
		}
		
		/// <summary>
		/// Reads up to length bytes in chunks of at most 8192 and stops early if the stream ends,
		/// so the result can be shorter than length.
		/// </summary>
		private static byte[] readFrame(BinaryReader br, int length) {
			MemoryStream ms = new MemoryStream();
			int remaining = length;
			while (remaining > 0) {
				byte[] chunk = br.ReadBytes(Math.Min(remaining, 8192));
				if (chunk.Length == 0) {
					break;
				}
				ms.Write(chunk, 0, chunk.Length);
				remaining -= chunk.Length;
			}
			return ms.ToArray();
		}
		
		/// <summary>
		/// Wraps the wrapper's status string as a STRING-tagged value made of the tag, a big-endian
		/// byte count and the UTF-8 bytes; for "INITIALIZED" the output is 4 + 4 + 11 = 19 bytes.
		/// The input, stream ID and description are carried over from the request.
		/// </summary>
		private static JavaMessage genStatusMessage(fibWrapper fw, JavaMessage incoming) {
			JavaMessage toReturn = new JavaMessage(ControlMessage.STATUS);
				
			string status = fw.getStatus();
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			
			bw.Write(IPAddress.HostToNetworkOrder(ControlMessage.STRING));
			byte[] strBytes = System.Text.Encoding.UTF8.GetBytes(status);
			bw.Write(IPAddress.HostToNetworkOrder(strBytes.Length));
			bw.Write(strBytes);
			bw.Flush();
			
			toReturn.setOutput(ms.ToArray());
			toReturn.setInput(incoming.getInput());
			toReturn.setStreamID(incoming.getStreamID());
			toReturn.setDescription(incoming.getDescription());
			
			return toReturn;
		}
	}
}
