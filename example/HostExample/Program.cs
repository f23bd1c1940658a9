/*
 * Runs a console host for an e-signature device plug-in. It first opens a document window on its
 * own GUI thread and records that window's handle. It then wires handlers for the device's four
 * events. Each standard-input line, split on spaces, goes to Run until input ends or "quit" is
 * read, and the device is destroyed after that loop. The DoAction handler answers a "WINDOWHANDLE"
 * request with the recorded handle, so ShowDocument has to finish before the device is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Epic.ESignature.Interfaces;
using TopazHD;

namespace HostExample
{
    /// <summary>
    /// Does the host's part for trying the plug-in: shows a document window, answers the plug-in's events
    /// and calls it with the commands read from standard input, one a line.
    /// </summary>
    static class Program
    {
        const string USAGE = "Commands: connect | disconnect | deactivate | info | status | " +
            "activate <width> <height> <previousEnabled> <nextEnabled> <device text> | action <name> [<argument>] | " +
            "reconstruct <file> <width> <height> | quit";

        /// <summary>
        /// Set on the document's GUI thread before its message loop starts; Main only reads it
        /// after ShowDocument's wait returns, through the DoAction handler.
        /// </summary>
        static int _documentHandle;

        static void Main()
        {
            ShowDocument();

            IESignatureDevice device = new GemViewDevice();
            device.StatusChangedHandler += (sender, e) =>
            {
                Console.WriteLine($"StatusChanged: {e.Status.Output()}");
                e.ReturnValue = true;
            };
            device.SignatureDataChangedHandler += (sender, e) =>
            {
                // Each new signature overwrites the files written for the previous one; the image
                // arrives as base64 text and is decoded to PNG bytes.
                File.WriteAllBytes("signature.png", Convert.FromBase64String(e.Data.Image));
                File.WriteAllText("signature.txt", e.Data.AuthenticationData);
                Console.WriteLine("SignatureDataChanged: signature.png, signature.txt written");
                e.ReturnValue = true;
            };
            device.UserActionHandler += (sender, e) =>
            {
                Console.WriteLine($"UserAction: {e.Data.Action}");
                e.ReturnValue = true;
            };
            device.DoActionHandler += (sender, e) =>
            {
                Console.WriteLine($"DoAction: {e.Action.ActionName}");
                // Only this action name gets a response; any other action is just logged.
                if ("WINDOWHANDLE" == e.Action.ActionName)
                {
                    e.ActionResponse = _documentHandle.ToString();
                }
                e.ReturnValue = true;
            };

            string line;
            // The loop ends when ReadLine returns null at end of input, or when Run returns false
            // for "quit". RemoveEmptyEntries drops empty words from repeated spaces, so a blank
            // line gives an empty array, which reaches Run's default case and prints the usage
            // text.
            while ((null != (line = Console.ReadLine())) && Run(device, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
            {
            }
            device.Destroy();
        }

        /// <summary>
        /// The host's document, on a GUI thread of its own, on the left of the desktop.
        /// </summary>
        static void ShowDocument()
        {
            // Main blocks on this event until the form has been shown, so the handle is stored
            // before any device exists.
            var shown = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                var document = new Form { Text = "Document", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 800, 600) };
                document.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    Font = new Font(FontFamily.GenericSansSerif, 14),
                    Text = "Consent to treatment\n\nI agree to the treatment described to me.\n\nSign on the tablet below."
                });
                document.Shown += (sender, e) => shown.Set();
                // Reading Handle creates the window here, on the thread that then runs its message
                // loop.
                _documentHandle = document.Handle.ToInt32();
                Application.Run(document);
            });
            // Windows Forms needs a single-threaded apartment; a background thread does not keep
            // the process alive once Main returns.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            shown.WaitOne();
        }

        static bool Run(IESignatureDevice device, string[] words)
        {
            DeviceStatus status;
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "connect":
                        device.Connect(out status);
                        Console.WriteLine(status.Output());
                        break;
                    case "disconnect":
                        device.Disconnect(out status);
                        Console.WriteLine(status.Output());
                        break;
                    case "deactivate":
                        Console.WriteLine($"{device.Deactivate(out status)}; {status.Output()}");
                        break;
                    case "info":
                        Console.WriteLine(device.Info.Output());
                        break;
                    case "status":
                        Console.WriteLine(device.Status.Output());
                        break;
                    case "activate":
                        // Example: "activate 400 200 true false pad one" gives width 400, height
                        // 200, previous enabled, next disabled and device text "pad one". The
                        // constructor takes the two flags before the two sizes.
                        var field = new SignatureFieldInfo(bool.Parse(words[3]), bool.Parse(words[4]),
                                                           int.Parse(words[1]), int.Parse(words[2]), string.Join(" ", words.Skip(5)));
                        Console.WriteLine($"{device.Activate(field, out status)}; {status.Output()}");
                        break;
                    case "action":
                        // Example: "action sign now please" gives name "sign" with the single
                        // argument "now please"; with nothing after the name, the argument list is
                        // null.
                        var arguments = words.Length > 2 ? new List<string> { string.Join(" ", words.Skip(2)) } : null;
                        Console.WriteLine($"{device.DoAction(new DoAction(words[1], arguments), out status)}; {status.Output()}");
                        break;
                    case "reconstruct":
                        var data = new ReconstructionData { AuthenticationData = File.ReadAllText(words[1]), Width = int.Parse(words[2]), Height = int.Parse(words[3]) };
                        string image = device.ReconstructImage(data, out status);
                        // The file is written only when the plug-in returned a non-empty image;
                        // the printed line reports either case.
                        if (!string.IsNullOrEmpty(image))
                        {
                            File.WriteAllBytes("reconstructed.png", Convert.FromBase64String(image));
                        }
                        Console.WriteLine($"{(string.IsNullOrEmpty(image) ? "no image" : "reconstructed.png written")}; {status.Output()}");
                        break;
                    case "quit":
                        return false;
                    default:
                        Console.WriteLine(USAGE);
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                // A missing word throws IndexOutOfRangeException and an unparsable number or
                // boolean throws FormatException. Both print the usage text and keep the loop
                // running, while any other exception leaves Main.
                Console.WriteLine(USAGE);
            }
            return true;
        }
    }
}
