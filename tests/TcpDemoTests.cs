/*
 * Runs the program through stubs/start.sh as a child process, then checks its console output and
 * its TCP replies on port 80. Start launches the program, and a background thread copies its
 * stdout into a locked buffer that WaitFor polls. Send waits for the listening message before it
 * connects. Dispose kills the process tree, then waits until port 80 refuses connections, so the
 * next test can bind the port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Each test starts the program as a user does, with stubs/start.sh; they share port 80 and /dev/ttyUSB0.
// Here localhost has one address, 127.0.0.1, which the program listens on.
public class TcpDemoTests : IDisposable {
	Process run;
	StringBuilder output = new StringBuilder();

	void Start(string args = "") {
		run = Process.Start(new ProcessStartInfo("sh", "stubs/start.sh " + args) {
			WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "../../../.."),
			RedirectStandardInput = true, RedirectStandardOutput = true });
		StreamReader stdout = run.StandardOutput;
		// Reads one char at a time, so text that has no trailing newline still reaches the buffer.
		new Thread(() => {
			int c;
			while ((c = stdout.Read()) >= 0)
				lock (output) output.Append((char)c);
		}) { IsBackground = true }.Start();
	}

	void WaitFor(string text) {
		// Polls up to 300 times at 100 ms, about 30 s, then fails through Assert.Contains.
		for (int i = 0; i < 300 && !Output.Contains(text); i++)
			Thread.Sleep(100);
		Assert.Contains(text, Output);
	}

	string Output { get { lock (output) return output.ToString(); } }

	string Send(string command) {
		WaitFor("En escucha...");
		using (TcpClient client = new TcpClient("127.0.0.1", 80)) {
			NetworkStream stream = client.GetStream();
			stream.Write(Encoding.ASCII.GetBytes(command));
			// Expects a length-prefixed BinaryReader string as the reply.
			return new BinaryReader(stream).ReadString();
		}
	}

	public void Dispose() {
		run.Kill(true);
		run.WaitForExit();
		// The program itself can outlive the shell by a moment, still listening on port 80.
		for (int i = 0; i < 50; i++)
			try {
				new TcpClient("127.0.0.1", 80).Close();
				Thread.Sleep(100);
			} catch (SocketException) {
				break;
			}
	}

	[Fact]
	public void StartsOnThePortWithAPrinter() {
		Start();
		WaitFor("Apertura del puerto Exitosa: /dev/ttyUSB0");
		WaitFor("IP:127.0.0.1");
		// Frees the port for the second run; xUnit's own Dispose later ends that run.
		Dispose();
		Start("--no-printer");
		WaitFor("Error en la apertura del puerto o no hay impresora fiscal disponible");
	}

	[Fact]
	public void StatusAndReportData() {
		Start();
		// A fresh stub printer has acknowledged nothing, so every count is 00000000.
		foreach (string command in new[] { "S1", "S2", "S3", "S4", "S5", "S6", "S7", "U0X", "U0Z" })
			Assert.Equal(command + "00000000", Send(command));
	}

	[Fact]
	public void PrinterStatus() {
		Start();
		Assert.Equal("Status: 60 Error: 40", Send("ENQ"));
	}

	[Fact]
	public void PrinterCommands() {
		Start();
		Assert.Equal("ACK", Send("i01Cliente"));
		// The newline is a control character, so the stub printer answers NAK without counting the
		// command; only the i01Cliente ACK is counted, which gives 00000001.
		Assert.Equal("NAK", Send("S1\n"));
		Assert.Equal("S100000001", Send("S1"));
	}

	[Fact]
	public void ListenerErrorPath() {
		TcpListener taken = new TcpListener(IPAddress.Loopback, 80);
		taken.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		taken.Start();
		try {
			Start();
			WaitFor("SocketException: ");
			WaitFor("Presiona una tecla para continuar...");
		} finally {
			taken.Stop();
		}
	}
}
