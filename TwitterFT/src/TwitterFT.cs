/*
 * Polls a Twitter friends timeline at an interval the user enters, printing each new status in
 * colour and beeping once when a poll printed anything. The password is read with asterisk echo.
 * Main loops forever, carrying the highest Id seen into the next request, and logs failures to a
 * file instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Talribex.Twitter.Api;
using System.IO;
using System.Threading;

namespace Talribex.Twitter.Client
{
    class TwitterFT
    {
        static void Main(string[] args)
        {
            Console.Write("ID:");
            string id = Console.ReadLine();
            Console.Write("Pass:");
            string pass = readPassword();
            Console.Write("Interval(sec.):");
            // A non-numeric interval makes int.Parse throw here, outside the try, so the program
            // ends.
            int intv = int.Parse(Console.ReadLine());
            var m = new Methods(id, pass);
            // Starts null; later it carries only an Id, one above the highest status printed.
            Status lastStatus = null;
            while (true)
            {
                try
                {
                    // Ascending order prints oldest first and leaves the last pass holding the
                    // highest Id; for example, Ids 5, 9, 7 print as 5, 7, 9 and leave lastStatus
                    // at 10.
                    var stats = m.GetFriendsTimeline(lastStatus, 200, 0).OrderBy(status => status.Id);
                    var playFlg = false;
                    foreach (var s in stats)
                    {
                        Console.ForegroundColor = ConsoleColor.Magenta;
                        Console.Write(s.User.Screen_name.PadRight(10));
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.WriteLine(s.Created_at+"\tID:"+s.Id);
                        Console.ForegroundColor = ConsoleColor.White;
                        Console.WriteLine("\t" + s.Text);
                        Console.Title = s.User.Screen_name + ":" + s.Text;

                        playFlg = true;

                        //IDを1繰り上げ
                        lastStatus = new Status() { Id = s.Id + 1 };
                    }
                    
                    if(playFlg)
                        Console.Beep();

                }
                catch (Exception e)
                {
                    // Appends to errlog.txt in the working directory; the loop then keeps going,
                    // retrying with the unchanged lastStatus.
                    using (StreamWriter sw = new StreamWriter("./errlog.txt", true, Encoding.GetEncoding("shift-jis")))
                    {
                        Console.WriteLine("エラー : " + e.Message);
                        sw.WriteLine(System.DateTime.Now.ToString());
                        sw.WriteLine("HelpLink:" + e.HelpLink);
                        sw.WriteLine("Message:" + e.Message);
                        sw.WriteLine("Source:" + e.Source);
                        sw.WriteLine("【StackTrace】");
                        sw.WriteLine(e.StackTrace);
                        sw.WriteLine();
                    }
                }
                // The interval is in seconds, so it is multiplied by 1000 for milliseconds; this
                // wait also follows an error.
                Thread.Sleep(intv * 1000);
            }
        }

        static string readPassword()
        {
            StringBuilder b = new StringBuilder();
            ConsoleKeyInfo c;
            while (true)
            {
                c = Console.ReadKey(true);
                if (c.Key == ConsoleKey.Backspace || c.Key == ConsoleKey.Delete)
                {
                    // An empty buffer ignores the key, so the cursor never backs into the prompt.
                    if (b.Length == 0) continue;
                    Console.CursorLeft--;
                    Console.Write(' ');
                    if (0 < b.Length) Console.CursorLeft--;
                    b.Remove(b.Length - 1, 1);
                    continue;
                }
                if (c.Key == ConsoleKey.Enter) break;
                Console.Write('*');
                // Any other key, control keys included, is stored as its KeyChar.
                b.Append(c.KeyChar);
            }
            Console.WriteLine();
            return b.ToString();
        }
    }
}
