/*
 * Represents one message exchanged with the Java side and converts it to and from a flat byte
 * layout. The layout is a big-endian int32 type, then four fields (input, output, stream ID,
 * description), each preceded by a big-endian int32 length, then a single flag byte. The
 * byte-array constructor walks this layout with a running offset, and toByteArray writes it in the
 * same order, so the two must change together. A message built from a control code alone
 * serializes to 21 bytes: 4 for the type, four zero lengths of 4 bytes each, and 1 for the flag.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace csBridge {
	class JavaMessage {
		private int messageType;
		private byte[] input;
		private byte[] output;
		private string streamID;
		private string description;
		private bool fromJava;
		
		
		/// <summary>
		/// Every field starts empty rather than null, so the message can be serialized even if no
		/// setter is called.
		/// </summary>
		public JavaMessage(int control) {
			messageType = control;
			fromJava = false;
			input = new byte[0];
			output = new byte[0];
			streamID = "";
			description = "";
		}
		
		/// <summary>
		/// Each field's offset depends on the lengths read before it, so these reads cannot be
		/// reordered.
		/// </summary>
		public JavaMessage(byte[] incoming) {
			int counter = 0; //keep track of our current index
			
			messageType = BitConverter.ToInt32(incoming, counter);
			// BitConverter reads in host order, so the big-endian value is swapped back here.
			messageType = IPAddress.NetworkToHostOrder(messageType);
			counter = counter + 4;
			
			int inLength = readLength(incoming, counter);
			counter = counter + 4;
			input = new byte[inLength];
			Array.Copy(incoming, counter, input, 0, inLength);
			counter = counter + inLength;
			
			int outLength = readLength(incoming, counter);
			counter = counter + 4;
			output = new byte[outLength];
			Array.Copy(incoming, counter, output, 0, outLength);
			counter = counter + outLength;
			
			int sidLength = readLength(incoming, counter);
			counter = counter + 4;
			byte[] sid = new byte[sidLength];
			Array.Copy(incoming, counter, sid, 0, sidLength);
			streamID = Encoding.Default.GetString(sid);
			counter = counter + sidLength;
			
			int descLength = readLength(incoming, counter);
			counter = counter + 4;
			byte[] desc = new byte[descLength];
			Array.Copy(incoming, counter, desc, 0, descLength);
			description = Encoding.Default.GetString(desc);
			counter = counter + descLength;
			
			// The flag is the single byte that follows the description.
			fromJava = BitConverter.ToBoolean(incoming, counter);
			
		}
		
		/// <summary>
		/// Reads the length prefix at counter and rejects it unless it fits in the bytes left after
		/// that prefix; for a 30-byte array and counter 4, any length above 22 throws.
		/// </summary>
		private static int readLength(byte[] incoming, int counter) {
			int len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(incoming, counter));
			if (len < 0 || len > incoming.Length - counter - 4) {
				throw new InvalidDataException("Field length out of range");
			}
			return len;
		}
		
		public int getMessageType() {
			return messageType;
		}
		
		public void setInput(byte[] input) {
			this.input = input;
		}
		
		public byte[] getInput() {
			return input;
		}
		
		public void setOutput(byte[] output) {
			this.output = output;
		}
		
		public byte[] getOutput() {
			return output;
		}
		
		public void setStreamID(string sid) {
			streamID = sid;
		}
		
		public string getStreamID() {
			return streamID;
		}
		
		public void setDescription(string desc) {
			description = desc;
		}
		
		public string getDescription() {
			return description;
		}
		
		public bool isFromJava() {
			return fromJava;
		}
		
		public byte[] toByteArray() {
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			
			// HostToNetworkOrder makes every integer big-endian, which is what the parsing
			// constructor expects.
			bw.Write(IPAddress.HostToNetworkOrder(messageType));
			
			bw.Write(IPAddress.HostToNetworkOrder(input.Length));
			bw.Write(input);
			
			bw.Write(IPAddress.HostToNetworkOrder(output.Length));
			bw.Write(output);
			
			byte[] sid = Encoding.UTF8.GetBytes(streamID);
			bw.Write(IPAddress.HostToNetworkOrder(sid.Length));
			bw.Write(sid);
			
			byte[] desc = Encoding.UTF8.GetBytes(description);
			bw.Write(IPAddress.HostToNetworkOrder(desc.Length));
			bw.Write(desc);
			
			bw.Write(fromJava);
			bw.Flush();
			

			return ms.ToArray();
		}
		
		public string toString() {
			string ret = "";
			ret = ret + "Message Type: " + messageType + "\n";
			ret = ret + "Input Length: " + input.Length + "\n";
			ret = ret + "Output Length: " + output.Length + "\n";
			ret = ret + "Stream ID: " + streamID + "\n";
			ret = ret + "Description: " + description + "\n";
			ret = ret + "From Java? " + fromJava;
			return ret;
		}
	}
}
