/*
 * Carries a server, a socket, a byte buffer and a length together as one object.
 */
namespace CyleLio.Classes
{
    using System;
    using System.Net.Sockets;

    public class DataObject
    {
        public TCPServer TCPServer { get; set; }
        public Socket Socket { get; set; }
        public byte[] Buffer { get; set; }
        public int Length { get; set; }
    }
}
