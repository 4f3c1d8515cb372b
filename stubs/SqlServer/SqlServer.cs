// Stand-in for Microsoft SQL Server on machines that lack it: a console program that listens on 127.0.0.1 and speaks
// just enough TDS (the protocol of SQL Server) for SqlClient's SQL Server authentication and "SELECT @@VERSION".
// Usage: mono SqlServer.exe <port> <login> <password> <version string>; port 0 takes a free port. It prints
// "Listening on 127.0.0.1,<port>" when it is ready and serves one connection after another until it is stopped.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
	static class Program
	{
		private const byte PacketSqlBatch = 0x01;
		private const byte PacketReply = 0x04;
		private const byte PacketLogin7 = 0x10;
		private const byte PacketPreLogin = 0x12;

		private const ushort DoneError = 0x0002;
		private const ushort DoneCount = 0x0010;

		private static string m_Login;
		private static string m_Password;
		private static string m_Version;

		static int Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.Error.WriteLine("Usage: SqlServer.exe <port> <login> <password> <version string>");
				return 1;
			}

			m_Login = args[1];
			m_Password = args[2];
			m_Version = args[3];

			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("Listening on 127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port);

			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					try
					{
						Serve(client.GetStream());
					}
					catch (IOException)
					{
						// the client went away
					}
				}
			}
		}

		private static void Serve(Stream stream)
		{
			byte type;
			byte[] message;
			while (ReadMessage(stream, out type, out message))
			{
				MemoryStream reply = new MemoryStream();
				BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
				if (type == PacketPreLogin)
					WritePreLogin(writer);
				else if (type == PacketLogin7)
				{
					string user = ReadUnicode(message, 40);
					string password = DecodePassword(message);
					if (user != m_Login || password != m_Password)
					{
						WriteError(writer, 18456, 1, 14, "Login failed for user '" + user + "'.");
						WriteDone(writer, DoneError, 0, 0);
						Send(stream, reply.ToArray());
						return;
					}
					WriteLoginAck(writer);
					WriteDone(writer, 0, 0, 0);
				}
				else if (type == PacketSqlBatch && string.Compare(ReadBatch(message).Trim(), "SELECT @@VERSION", true) == 0)
				{
					WriteVersionRow(writer);
					WriteDone(writer, DoneCount, 0xC1, 1);
				}
				else
				{
					WriteError(writer, 50000, 1, 16, "This SQL Server stand-in answers only SELECT @@VERSION.");
					WriteDone(writer, DoneError, 0, 0);
				}
				Send(stream, reply.ToArray());
			}
		}

		// a message is one or more packets: type, status (0x01 ends the message), length (big-endian, with the 8-byte header), spid, packet id, window
		private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
		{
			MemoryStream data = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadExactly(stream, header))
				{
					message = null;
					return false;
				}
				type = header[0];
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadExactly(stream, body))
					throw new IOException("Packet ended early.");
				data.Write(body, 0, body.Length);
			}
			while ((header[1] & 0x01) == 0);

			message = data.ToArray();
			return true;
		}

		private static bool ReadExactly(Stream stream, byte[] buffer)
		{
			for (int read = 0, count; read < buffer.Length; read += count)
			{
				count = stream.Read(buffer, read, buffer.Length - read);
				if (count == 0)
					return false;
			}
			return true;
		}

		private static void Send(Stream stream, byte[] body)
		{
			int length = body.Length + 8;
			byte[] header = { PacketReply, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
			stream.Write(header, 0, header.Length);
			stream.Write(body, 0, body.Length);
		}

		// LOGIN7 keeps each string as an offset and a length in characters at a fixed place
		private static string ReadUnicode(byte[] login, int place)
		{
			return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, place), BitConverter.ToUInt16(login, place + 2) * 2);
		}

		// the password's bytes have their halves swapped, then are XOR-ed with 0xA5
		private static string DecodePassword(byte[] login)
		{
			int offset = BitConverter.ToUInt16(login, 44);
			byte[] password = new byte[BitConverter.ToUInt16(login, 46) * 2];
			for (int i = 0; i < password.Length; i++)
			{
				int b = login[offset + i] ^ 0xA5;
				password[i] = (byte)((b >> 4) | (b << 4));
			}
			return Encoding.Unicode.GetString(password);
		}

		// a batch starts with ALL_HEADERS, whose first 4 bytes are its length
		private static string ReadBatch(byte[] batch)
		{
			int headers = BitConverter.ToInt32(batch, 0);
			return Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
		}

		// options: VERSION, ENCRYPTION (not supported), INSTOPT (instance matches), THREADID, MARS (off), then the terminator
		private static void WritePreLogin(BinaryWriter writer)
		{
			byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				writer.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
				offset += options[i].Length;
			}
			writer.Write((byte)0xFF);
			foreach (byte[] option in options)
				writer.Write(option);
		}

		// LOGINACK: interface T-SQL, TDS 7.4, program name and version
		private static void WriteLoginAck(BinaryWriter writer)
		{
			string name = "Microsoft SQL Server";
			writer.Write((byte)0xAD);
			writer.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
			writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
			WriteShortText(writer, name);
			writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
		}

		// one NVARCHAR column with no name, and one row holding the version string
		private static void WriteVersionRow(BinaryWriter writer)
		{
			writer.Write((byte)0x81);
			writer.Write((ushort)1);
			writer.Write((uint)0);
			writer.Write((ushort)0x0001);
			writer.Write((byte)0xE7);
			writer.Write((ushort)8000);
			writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
			writer.Write((byte)0);

			writer.Write((byte)0xD1);
			writer.Write((ushort)(m_Version.Length * 2));
			writer.Write(Encoding.Unicode.GetBytes(m_Version));
		}

		private static void WriteError(BinaryWriter writer, int number, byte state, byte severity, string text)
		{
			string server = Environment.MachineName;
			writer.Write((byte)0xAA);
			writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
			writer.Write(number);
			writer.Write(state);
			writer.Write(severity);
			writer.Write((ushort)text.Length);
			writer.Write(Encoding.Unicode.GetBytes(text));
			WriteShortText(writer, server);
			WriteShortText(writer, "");
			writer.Write(1);
		}

		private static void WriteDone(BinaryWriter writer, ushort status, ushort command, long rows)
		{
			writer.Write((byte)0xFD);
			writer.Write(status);
			writer.Write(command);
			writer.Write(rows);
		}

		private static void WriteShortText(BinaryWriter writer, string text)
		{
			writer.Write((byte)text.Length);
			writer.Write(Encoding.Unicode.GetBytes(text));
		}
	}
}
