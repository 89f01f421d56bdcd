/*
 * Sends a text message to a terminal over a new TCP connection for each call and returns the
 * terminal's text reply, or an empty string on any failure.
 */
using QUAVONIX.Shell.Terminal.Interfaces;
using System;
using System.Net.Sockets;
using System.Text;

namespace QUAVONIX.Shell.Terminal.Services
{
    /// <summary>
    /// Raw TCP relay: writes the ASCII message once and collects the reply until no more data
    /// comes within half a second, or the pad closes the connection.
    /// </summary>
    public class MonerisPinPad : IPinPad
    {
        public string Request(string host, int port, string message = "")
        {
            try
            {
                // A null message sends nothing but still opens the connection and reads the reply.
                // Characters outside ASCII are encoded as '?'.
                byte[] sendBytes = Encoding.ASCII.GetBytes(message ?? string.Empty);

                using (TcpClient client = new TcpClient(host, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        stream.Write(sendBytes, 0, sendBytes.Length);
                        string result = string.Empty;

                        if (stream.CanRead)
                        {
                            // Each read takes at most 10240 bytes; a longer reply is gathered
                            // across passes of the loop into myCompleteMessage.
                            Byte[] bytes = new Byte[10240];
                            StringBuilder myCompleteMessage = new StringBuilder();

                            Int32 bytesRead = 0;
                            String str = String.Empty;
                            do
                            {
                                bytesRead = stream.Read(bytes, 0, bytes.Length);

                                if (0 < bytesRead)
                                {
                                    str = Encoding.ASCII.GetString(bytes, 0, bytesRead);
                                }
                                else
                                {
                                    // A read of 0 bytes means the pad closed the connection, so
                                    // nothing more will come.
                                    break;
                                }

                                // A read whose whole text is exactly "108" followed by the 0x04
                                // control character is left out of the reply. The loop condition
                                // then forces another read even if the half-second poll finds
                                // nothing. The same characters arriving in one read together with
                                // other data are kept.
                                if (str != "108\x04")
                                {
                                    myCompleteMessage.AppendFormat("{0}", str);
                                }

                            } while (client.Client.Poll(500000, SelectMode.SelectRead) || str == "108\x04");

                            result = myCompleteMessage.ToString();
                        }
                        else
                        {
                            Console.WriteLine("Sorry.  You cannot read from this NetworkStream.");
                        }

                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e);
                // The exception goes only to the console, so callers such as
                // TerminalIntegration.SendToPinPad see just the empty string.
                return string.Empty;
            }
        }
    }
}
