/*********************************************************************************************************
*																										 *
* EXEMPLE : UN PROGRAMME HOTE QUI ENVOIE UN MAIL                                                         *
*																										 *
**********************************************************************************************************/
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CSharp_Mail;

namespace Example
{
    /// <summary>
    /// Everything below uses this one Mail instance: options add recipients to it directly, and
    /// Check reads its last error after a failed call.
    /// </summary>
    static class Program
    {
        static Mail mail = new Mail();

        /***********************************************************************************************************
        * Arrête le programme si l'appel a échoué                                                                  *
        ************************************************************************************************************/
        static void Check(int result)
        {
            // A result of -1 is how the Mail calls signal failure: the reason is printed and the
            // process ends with status 1. The remaining options and steps are then skipped, so a
            // bad "--to" address stops the program before anything is sent.
            if (result == -1)
            {
                Console.WriteLine(mail.GetLastError());
                Environment.Exit(1);
            }
        }

        static int Main(string[] args)
        {
            string server = "127.0.0.1", from = "", subject = "", body = null, image = null, imageId = null, attachment = null, login = "", password = "";
            int port = 25;
            bool ssl = false, window = false, aSync = false, receipt = false;

            // Options that take a value consume the next argument through ++i, so a value-taking
            // option given last throws IndexOutOfRangeException. Recipients are added as they come
            // and may repeat; every other value keeps only its last occurrence, e.g. "--attach a
            // --attach b" attaches only b.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--ssl": ssl = true; break;
                    case "--window": window = true; break;
                    case "--async": aSync = true; break;
                    case "--receipt": receipt = true; break;
                    case "--server": server = args[++i]; break;
                    // int.Parse throws FormatException on a non-numeric port.
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--from": from = args[++i]; break;
                    case "--to": Check(mail.AddTo(args[++i])); break;
                    case "--cc": Check(mail.AddCC(args[++i])); break;
                    case "--bcc": Check(mail.AddBCC(args[++i])); break;
                    case "--subject": subject = args[++i]; break;
                    case "--body": body = File.ReadAllText(args[++i]); break;
                    // Takes two arguments in order: the image file path, then the identifier the
                    // HTML body refers to.
                    case "--image": image = args[++i]; imageId = args[++i]; break;
                    case "--attach": attachment = args[++i]; break;
                    case "--login": login = args[++i]; break;
                    case "--password": password = args[++i]; break;
                    default:
                        Console.WriteLine("unknown option " + args[i]);
                        return 1;
                }
            }

            // From and subject are set even when left empty, and each result goes through Check.
            Check(mail.setFrom(from));
            Check(mail.setSubject(subject));
            if (receipt)
            {
                Check(mail.askReceived());
            }
            if (body != null)
            {
                Check(mail.setBody(body));
                // The image is only added after setBody, and never without --body; the tests show
                // AddImageBody returning -1 when no body is set yet.
                if (image != null)
                {
                    Check(mail.AddImageBody(image, imageId));
                }
                // validBody comes last, after the image, and its result is not checked.
                mail.validBody();
            }
            if (attachment != null)
            {
                Check(mail.AddAttachment(attachment));
            }

            // With aSync, a result of 1 only means the send has started; the loop below polls
            // isSent every 20 ms.
            int result = mail.Send(server, port, login, password, ssl, window, aSync);
            // La boucle de messages de l'hôte : elle fait vivre la fenêtre et reçoit la fin de l'envoi
            while (result == 1 && aSync && !mail.isSent())
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // Failure is either -1 straight from Send or a background failure reported afterwards
            // by hasFailed.
            if (result == -1 || mail.hasFailed())
            {
                Console.WriteLine("failed: " + mail.GetLastError());
                return 1;
            }
            Console.WriteLine("sent");
            return 0;
        }
    }
}
