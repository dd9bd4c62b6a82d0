// Stand-in for the server that publishes the MxO Revived game server's address (the real one is
// another program). At start it makes a fresh RSA key pair, writes the public key XML to the file
// named on its command line, and answers every GET on 127.0.0.1:<port> with the address document
// of shared/design.md, signed anew for each answer. Runs until it is stopped.
// Usage: address-server <public-key-file> <port> <address> [lan]
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

static class AddressServer
{
    static int Main(string[] a)
    {
        if (a.Length < 3)
        {
            Console.Error.WriteLine("usage: address-server <public-key-file> <port> <address> [lan]");
            return 2;
        }
        var rsa = new RSACryptoServiceProvider(2048);
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + a[1] + "/");
        http.Start();
        // the key file is written once the port is open, so a caller that waits for it can ask at once
        File.WriteAllText(a[0], rsa.ToXmlString(false));
        Console.WriteLine("address server stand-in: http://127.0.0.1:" + a[1] + "/ publishes " + a[2] + (a.Length > 3 ? " (lan " + a[3] + ")" : ""));
        while (true)
        {
            var c = http.GetContext();
            string doc = "address=" + a[2] + "\n" + (a.Length > 3 ? "lan=" + a[3] + "\n" : "");
            byte[] sig = rsa.SignData(Encoding.UTF8.GetBytes(doc), "SHA256");
            byte[] body = Encoding.UTF8.GetBytes(doc + "sig=" + Convert.ToBase64String(sig) + "\n");
            c.Response.ContentType = "text/plain; charset=utf-8";
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
