// A plain stand-in for the fiscal printer, not a printer: given the path of its end of the serial line, it
// answers the driver by the printer's protocol. ENQ gets status 0x60 and error 0x40; a framed S1 to S7, U0X or
// U0Z gets the command and the count of commands acknowledged so far; any other command ACK, or NAK when its
// LRC is wrong, or it is empty or holds a control character.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

class Printer {
	static void Main(string[] args) {
		FileStream rd = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		FileStream wr = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
		int acked = 0, b;
		while ((b = rd.ReadByte()) >= 0) {
			string reply;
			if (b == 5)
				reply = Frame("\x60\x40");
			else if (b != 2)
				continue;
			else {
				int lrc = 3;
				MemoryStream cmd = new MemoryStream();
				while ((b = rd.ReadByte()) >= 0 && b != 3) {
					cmd.WriteByte((byte)b);
					lrc ^= b;
				}
				string c = Encoding.ASCII.GetString(cmd.ToArray());
				if (rd.ReadByte() != lrc || !Regex.IsMatch(c, "^[^\\x00-\\x1f]+$"))
					reply = "\x15";
				else if (Regex.IsMatch(c, "^(S[1-7]|U0[XZ])$"))
					reply = Frame(c + acked.ToString("D8"));
				else {
					acked++;
					reply = "\x06";
				}
			}
			byte[] r = Encoding.ASCII.GetBytes(reply);
			wr.Write(r, 0, r.Length);
			wr.Flush();
		}
	}

	static string Frame(string data) {
		int lrc = 3;
		foreach (char ch in data)
			lrc ^= ch;
		return "\x02" + data + "\x03" + (char)lrc;
	}
}
