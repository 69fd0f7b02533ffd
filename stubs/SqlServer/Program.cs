// Stand-in for SQL Server, for running this library here: a small TDS server on 127.0.0.1 that understands
// just what Microsoft.Data.SqlClient sends for the library's calls and hands each call to MariaDB.
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

// Serves each client on its own thread with its own MariaDB connection, answering login itself and
// running each batch or procedure call on MariaDB, with results sent back as TDS tokens.
var maria = Environment.GetEnvironmentVariable("STANDIN_MARIADB") ?? "Server=localhost;User ID=codehelper;Password=codehelper;Database=codehelper";
var listener = new TcpListener(IPAddress.Loopback, int.Parse(Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "1433"));
byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
listener.Start();
while (true) {
	var client = listener.AcceptTcpClient();
	new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client) {
	using var db = new MySqlConnection(maria);
	using var net = client.GetStream();
	try {
		while (true) {
			var (type, msg) = Read(net);
			var o = new BinaryWriter(new MemoryStream());
			if (type == 0x12) // PRELOGIN: VERSION, ENCRYPTION = not supported
				o.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
			else if (type == 0x10) { // LOGIN7: collation, LOGINACK (TDS 7.4), DONE
				// Every login is acknowledged whatever user and password it carries, unlike SQL
				// Server, which checks them.
				o.Write([0xE3, 8, 0, 7, 5, .. collation, 0]);
				o.Write([0xAD, 24, 0, 1, 0x74, 0, 0, 4, 7, .. Encoding.Unicode.GetBytes("MariaDB"), 16, 0, 0, 0]);
				Done(o, 0xFD, 0, 0);
			} else if (type is 1 or 3)
				Run(db, type, msg, o);
			else
				continue;
			Send(net, ((MemoryStream)o.BaseStream).ToArray());
		}
	} catch (IOException) { // the client has gone
	}
}

(int, byte[]) Read(Stream net) {
	var msg = new MemoryStream();
	var header = new byte[8];
	while (true) {
		net.ReadExactly(header);
		var part = new byte[(header[2] << 8 | header[3]) - 8];
		net.ReadExactly(part);
		msg.Write(part);
		if ((header[1] & 1) != 0)
			return (header[0], msg.ToArray());
	}
}

void Send(Stream net, byte[] body) {
	for (int at = 0, id = 1; ; at += 4088, id++) {
		int n = Math.Min(4088, body.Length - at);
		bool last = at + n == body.Length;
		net.Write([4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0]);
		net.Write(body, at, n);
		if (last)
			return;
	}
}

void Done(BinaryWriter o, int token, int status, long rows) {
	o.Write((byte)token);
	o.Write((short)status);
	o.Write((short)0);
	o.Write(rows);
}

string Text(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));

object Value(BinaryReader r) {
	int type = r.ReadByte();
	if (type == 0xE7) { // NVARCHAR: max length, collation, value
		r.ReadBytes(7);
		int n = r.ReadUInt16();
		return n == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(n));
	}
	// Only NVARCHAR, INTN and BITN parameters are read here, while SQL Server accepts many more
	// types.
	if (type is not (0x26 or 0x68))
		throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
	r.ReadByte();
	int size = r.ReadByte();
	if (size == 0)
		return DBNull.Value;
	long v = size switch { 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
	return type == 0x68 ? v != 0 : v;
}

void Run(MySqlConnection db, int type, byte[] msg, BinaryWriter o) {
	var r = new BinaryReader(new MemoryStream(msg));
	r.ReadBytes(r.ReadInt32() - 4);
	var cmd = new MySqlCommand { Connection = db };
	int done = type == 1 ? 0xFD : 0xFE;
	try {
		if (type == 1)
			cmd.CommandText = Text(r, (msg.Length - (int)r.BaseStream.Position) / 2);
		else {
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = Text(r, r.ReadUInt16());
			r.ReadUInt16();
			while (r.BaseStream.Position < msg.Length) {
				var name = Text(r, r.ReadByte()).TrimStart('@');
				r.ReadByte();
				cmd.Parameters.AddWithValue(name, Value(r));
			}
		}
		if (db.State != ConnectionState.Open)
			db.Open();
		using var reader = cmd.ExecuteReader();
		do {
			if (reader.FieldCount == 0)
				continue;
			// COLMETADATA: INTN of 4 or 8 bytes, BITN, else NVARCHAR
			var sizes = new int[reader.FieldCount];
			o.Write((byte)0x81);
			o.Write((short)sizes.Length);
			for (int i = 0; i < sizes.Length; i++) {
				var code = Type.GetTypeCode(reader.GetFieldType(i));
				sizes[i] = code == TypeCode.Boolean ? 1 : code is TypeCode.SByte or TypeCode.Int16 or TypeCode.Int32 ? 4 : code is >= TypeCode.Byte and <= TypeCode.UInt64 ? 8 : 0;
				o.Write(0);
				o.Write((short)1);
				if (sizes[i] == 0)
					o.Write([0xE7, 0x40, 0x1F, .. collation]);
				else
					o.Write([(byte)(sizes[i] == 1 ? 0x68 : 0x26), (byte)sizes[i]]);
				o.Write((byte)reader.GetName(i).Length);
				o.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
			}
			long rows = 0;
			for (; reader.Read(); rows++) {
				o.Write((byte)0xD1);
				for (int i = 0; i < sizes.Length; i++) {
					var v = reader.GetValue(i);
					if (sizes[i] == 0) {
						var bytes = v is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
						o.Write((ushort)(bytes?.Length ?? 0xFFFF));
						o.Write(bytes ?? []);
					} else if (v is DBNull)
						o.Write((byte)0);
					else {
						o.Write((byte)sizes[i]);
						o.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, sizes[i]);
					}
				}
			}
			Done(o, done, 0x11, rows);
		} while (reader.NextResult());
		Done(o, done, 0, 0);
	} catch (Exception e) { // ERROR token with MariaDB's message, class 16
		var text = Encoding.Unicode.GetBytes(e.Message);
		o.Write((byte)0xAA);
		o.Write((short)(14 + text.Length));
		// Every error gets number 50000 and class 16, unlike SQL Server, which reports the actual
		// error's number and severity.
		o.Write(50000);
		o.Write([1, 16]);
		o.Write((short)e.Message.Length);
		o.Write(text);
		o.Write((short)0);
		o.Write(0);
		Done(o, done, 2, 0);
	}
}
