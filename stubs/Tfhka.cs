// Stands in for the fiscal printer's driver library: a small working replacement that speaks the printer's
// serial protocol on the port's device file. With a real printer, the driver's own DLL is referenced instead.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace TfhkaNet.IF.VE {
	public class Tfhka {
		const byte STX = 2, ETX = 3, ENQ = 5, ACK = 6;
		FileStream rd, wr;
		Task<int> pending;
		byte[] one = new byte[1];
		public bool StatusPort;
		public byte[] SerialPortInputBuffer = new byte[0];

		public bool OpenFpCtrl(string port) {
			try {
				rd = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				wr = new FileStream(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
				StatusPort = true;
			} catch (Exception) {
				StatusPort = false;
			}
			return StatusPort;
		}

		public void CloseFpCtrl() {
			if (rd != null)
				rd.Close();
			if (wr != null)
				wr.Close();
		}

		public bool CheckFPrinter() { return Query(new byte[] { ENQ }) && SerialPortInputBuffer[0] == STX; }
		public void GetPrinterStatus() { Query(new byte[] { ENQ }); }
		public void GetS1PrinterData() { Cmd("S1"); }
		public void GetS2PrinterData() { Cmd("S2"); }
		public void GetS3PrinterData() { Cmd("S3"); }
		public void GetS4PrinterData() { Cmd("S4"); }
		public void GetS5PrinterData() { Cmd("S5"); }
		public void GetS6PrinterData() { Cmd("S6"); }
		public void GetS7PrinterData() { Cmd("S7"); }
		public void GetXReport() { Cmd("U0X"); }
		public void GetZReport() { Cmd("U0Z"); }
		public bool SendCmd(string cmd) { return Cmd(cmd) && SerialPortInputBuffer[0] == ACK; }

		bool Cmd(string cmd) {
			byte[] f = Encoding.ASCII.GetBytes("\x02" + cmd + "\x03\0");
			for (int i = 1; i < f.Length - 1; i++)
				f[f.Length - 1] ^= f[i];
			return Query(f);
		}

		// Sends a frame and keeps the reply: ACK or NAK alone, or STX to LRC.
		bool Query(byte[] frame) {
			MemoryStream m = new MemoryStream();
			int b = -1, end = -1;
			try {
				wr.Write(frame, 0, frame.Length);
				wr.Flush();
				while ((b = Next()) >= 0) {
					m.WriteByte((byte)b);
					if (m.Length == 1 && b != STX || m.Length == end)
						break;
					if (b == ETX && end < 0)
						end = (int)m.Length + 1;
				}
			} catch (Exception) {
				b = -1;
			}
			SerialPortInputBuffer = m.ToArray();
			return b >= 0;
		}

		// Next byte from the port, or -1 after 2 s of silence; a read still pending is kept for the next call.
		int Next() {
			if (pending == null)
				pending = rd.ReadAsync(one, 0, 1);
			if (!pending.Wait(2000))
				return -1;
			int n = pending.Result;
			pending = null;
			return n == 1 ? one[0] : -1;
		}
	}
}
