// Stand-in for 棒読みちゃん's TCP command port: one command a connection, little-endian.
// 0x0001 talk: speed, tone, volume, voice (Int16), encoding (byte, 0 = UTF-8), length (Int32), text.
// 0x0040 clear the queue. Each is printed instead of spoken.
using System.Net.Sockets;
using System.Text;

namespace Hosts;

public static class BouyomiStub
{
    public static void Handle(TcpClient client)
    {
        var reader = new BinaryReader(client.GetStream());
        short command = reader.ReadInt16();
        if (command == 0x0001)
        {
            short speed = reader.ReadInt16(), tone = reader.ReadInt16(), volume = reader.ReadInt16(), voice = reader.ReadInt16();
            byte encoding = reader.ReadByte();
            byte[] bytes = reader.ReadBytes(reader.ReadInt32());
            Encoding enc = encoding == 0 ? Encoding.UTF8 : encoding == 1 ? Encoding.Unicode : CodePagesEncodingProvider.Instance.GetEncoding(932);
            Program.Log($"bouyomi talk [speed={speed} tone={tone} volume={volume} voice={voice}]: {enc.GetString(bytes)}");
        }
        else if (command == 0x0040)
        {
            Program.Log("bouyomi clear");
        }
        else
        {
            Program.Log("bouyomi unknown command " + command);
        }
    }
}
