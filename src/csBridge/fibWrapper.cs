/*
 * Adapts the recursive fibonacci computation to the Wrapper operations. It keeps the status
 * string, the last input and result, and the stream ID captured at initialization. run decodes a
 * LONG-tagged input and computes on the calling thread. The getResults methods then package the
 * input, result and status into a RESULTS message.
 */
using System;
using System.IO;
using System.Net;

namespace csBridge {
	class fibWrapper: Wrapper {
		private string status;
		private long results;
		private string attachedStream;
		private long input;
		
		public fibWrapper(JavaMessage jm) {
			initialize(jm);
		}
		
		public string getStatus() {
			return status;
		}
		
		public void run(JavaMessage j) {
			byte [] data = j.getInput();
			MemoryStream inStream = new MemoryStream(data);
			BinaryReader br  = new BinaryReader(inStream);
			// The payload must begin with the LONG tag followed by a big-endian int64; any other
			// tag marks the run FAILED with result -1.
			int type = IPAddress.NetworkToHostOrder(br.ReadInt32());
			if (type == ControlMessage.LONG) {
				long input = IPAddress.NetworkToHostOrder(br.ReadInt64());
				this.input = input;
				status = "RUNNING";
				fibonacci f = new fibonacci();
				results = f.fib(input);
				status = "COMPLETED";
			} else {
			    status = "FAILED";
				results = -1;
			}
		}
		
		/// <summary>
		/// Both stop and abort throw NotSupportedException.
		/// </summary>
		public void stop() {
			throw new NotSupportedException();
		}
		
		public void abort() {
			throw new NotSupportedException();
		}
		
		public JavaMessage getResults() {
			JavaMessage jm = new JavaMessage(ControlMessage.RESULTS);
			
			// The output is the LONG tag followed by the result, 4 + 8 = 12 bytes; the input is
			// re-encoded the same way.
			byte[] desc = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ControlMessage.LONG));
			byte[] res = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(results));
			byte[] output = new byte[desc.Length + res.Length];
			Array.Copy(desc, 0, output, 0, desc.Length);
			Array.Copy(res, 0, output, desc.Length, res.Length);
			jm.setOutput(output);
			
			byte[] type = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ControlMessage.LONG));
			byte[] inVal = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(input));
			byte[] inArray = new byte[type.Length + inVal.Length];
			Array.Copy(type, 0, inArray, 0, type.Length);
			Array.Copy(inVal, 0, inArray, type.Length, inVal.Length);
			jm.setInput(inArray);
			
			jm.setStreamID(attachedStream);
			// The description field carries the status, such as COMPLETED or FAILED.
			jm.setDescription(status);
			
			return jm;
		}
		
		public void initialize(JavaMessage j) {
			attachedStream = j.getStreamID();
			status = "INITIALIZED";
		}
		
		/// <summary>
		/// Works like getResults but appends a second LONG tag and the elapsed time, placing the
		/// four parts at offsets 0, 4, 12 and 16 of a 24-byte output.
		/// </summary>
		internal JavaMessage getResults(long time) {
			JavaMessage jm = new JavaMessage(ControlMessage.RESULTS);
			
			byte[] desc = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ControlMessage.LONG));
			byte[] res = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(results));
			byte[] tim = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(time));
			byte[] output = new byte[desc.Length*2 + res.Length + tim.Length];
			Array.Copy(desc, 0, output, 0, desc.Length);
			Array.Copy(res, 0, output, desc.Length, res.Length);
			Array.Copy(desc, 0, output, desc.Length + res.Length, desc.Length);
			Array.Copy(tim, 0, output, desc.Length*2 + res.Length, tim.Length);
			jm.setOutput(output);
			
			byte[] type = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ControlMessage.LONG));
			byte[] inVal = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(input));
			byte[] inArray = new byte[type.Length + inVal.Length];
			Array.Copy(type, 0, inArray, 0, type.Length);
			Array.Copy(inVal, 0, inArray, type.Length, inVal.Length);
			jm.setInput(inArray);
			
			jm.setStreamID(attachedStream);
			jm.setDescription(status);
			
			return jm;
		}
	}
}
