/*
 * Bridges a fiscal printer on a serial port to TCP clients. Main tries each serial port name in
 * turn until the port opens and a printer answers on it. It then listens on TCP port 80 and turns
 * each text command from a client into a printer call, writing the printer's reply back. The
 * static tf connection is shared by the port scan and the listening loop.
 */
using System;
using TfhkaNet.IF.VE;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.IO.Ports;

internal class TcpDemo {
	/// <summary>
	/// Only one printer connection exists at a time; the Tf property reads and writes this same
	/// static field from any instance.
	/// </summary>
	private static Tfhka tf;
	/// <summary>
	/// Read once when the type is initialized; an empty array means Main's loop never runs and
	/// nothing is printed.
	/// </summary>
	public static string[] Puerto = SerialPort.GetPortNames();


	public Tfhka Tf {
		get {
			return tf;
		}
		set {
			tf = value;
		}
	}

	 static void Main() {
		
		TcpListener server=null;

	
		for (int x = 0; x < Puerto.Length; x++){
			// Closing the previous connection before opening the next keeps at most one serial
			// port held by this program.
			if (tf != null)
				tf.CloseFpCtrl();
			tf = new Tfhka();
			tf.OpenFpCtrl(Puerto[x]);
    		// Both checks must pass: the port has to open and a printer must answer on it.
    		if (tf.StatusPort && tf.CheckFPrinter()) 
    		{
    			Console.WriteLine("Apertura del puerto Exitosa: "+ Puerto[x] );
				try
				{
					Int32 port = 80; 
					
					IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostEntry("localhost").HostName);
					IPAddress[] addr = ipEntry.AddressList;
					// Takes the second address when the host has two or more, otherwise the first;
					// with two addresses the index is Math.Min(1,1)=1.
					string ip = (addr[Math.Min(1,addr.Length-1)]).ToString();
					IPAddress IpA=IPAddress.Parse(ip);
					Console.WriteLine("IP:"+ip);
					server = new TcpListener(IpA, port);
					// Start listening for client requests.
					server.Start();

					// Buffer for reading data
					Byte[] bytes = new Byte[256];
					String data = null;
					// Enter the listening loop.
					while (true){
						Console.Write("En escucha...");

						// Blocks until a client connects, so clients are served one at a time.
						TcpClient client = server.AcceptTcpClient();
						Console.WriteLine("Recibiendo byte");
						data = null;
						NetworkStream stream = client.GetStream();
						BinaryWriter oB=new BinaryWriter(stream);
						int i;

						// Wait up to a second for the client's data.
						client.Client.Poll(1000000, SelectMode.SelectRead);
						// Loop to receive all the data sent by the client.
						while(client.Available!=0)
						{   
							// Each read returns at most 256 bytes, and that chunk is compared as a
							// whole. A command must arrive alone in one read to match; any other
							// text goes to SendCmd.
							i = stream.Read(bytes, 0, bytes.Length);
							data = System.Text.Encoding.ASCII.GetString(bytes, 0, i); 
							// Process the data sent by the client.
							Console.WriteLine("Received: {0}", data);
							
							if(data=="S1"){
								tf.GetS1PrinterData();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								// Drops the first character and the last two of the reply, so a
								// 10-character buffer yields characters 1 through 7. BinaryWriter
								// writes the string with a length prefix ahead of its bytes.
								oB.Write(readResult.Substring(1,readResult.Length-3));
							}
							else if(data=="S2"){
								tf.GetS2PrinterData();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								oB.Write(readResult.Substring(1,readResult.Length-3));
							}
							else if(data=="S3"){
								tf.GetS3PrinterData();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								oB.Write(readResult.Substring(1,readResult.Length-3));
							}
							else if(data=="S4"){
								tf.GetS4PrinterData();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								oB.Write(readResult.Substring(1,readResult.Length-3));
							}
							else if(data=="S5"){
								tf.GetS5PrinterData();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								oB.Write(readResult.Substring(1,readResult.Length-3));
							}
							else if(data=="S6"){
								tf.GetS6PrinterData();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								oB.Write(readResult.Substring(1,readResult.Length-3));
							}
							else if(data=="S7"){
								tf.GetS7PrinterData();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								oB.Write(readResult.Substring(1,readResult.Length-3));
							}
							else if(data=="U0X"){
								tf.GetXReport();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								oB.Write(readResult.Substring(1,readResult.Length-3));

							}
							else if(data=="U0Z"){
								tf.GetZReport();
								String readResult = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								oB.Write(readResult.Substring(1,readResult.Length-3));

							}
							else if(data=="ENQ"){
								tf.GetPrinterStatus();
								String st = System.Text.Encoding.ASCII.GetString(tf.SerialPortInputBuffer, 0, tf.SerialPortInputBuffer.Length);
								// Same trimming as the data commands; the first two remaining
								// characters are taken as the status and error codes.
								char[] result= st.Substring(1,st.Length-3).ToCharArray();
								// Codes are written as hex, so a code character of value 96
								// appears as 60.
								oB.Write("Status: "+((int)result[0]).ToString("X")+" Error: "+ ((int)result[1]).ToString("X"));
							}else if(tf.SendCmd(data))
								oB.Write("ACK");
							else
								oB.Write("NAK");
							
							Console.WriteLine("Sent: {0}", data);
						}


						// Shutdown and end connection
						client.Close();
					}
				}
				catch(SocketException e)
				{
					// Only socket errors are caught; after one, the listener is stopped and the
					// scan moves on to the next port once a key is pressed.
					Console.WriteLine("SocketException: {0}", e);
				}
				finally{
					// Stop listening for new clients.
					if (server != null)
						server.Stop();
				}
				
				
				Console.WriteLine("\nPresiona una tecla para continuar...");
				Console.Read();
			}else if(x==Puerto.Length-1 && server==null){
				// server stays null unless a listener was created for an earlier port, so this
				// message shows only when the last port fails and no earlier port got that far.
				Console.WriteLine("Error en la apertura del puerto o no hay impresora fiscal disponible\n");
				Console.WriteLine("\nPresiona una tecla para salir...");
				Console.Read();
			}
		}
	}
}
