/*
 * Prompts for an ID, a masked password and a page number, then fetches that page of replies
 * through Methods and prints them oldest first, each with a colored name, time and ID line above
 * its text. Any exception during the fetch or printing is shown briefly and appended to errlog.txt
 * in Shift-JIS. A final ReadLine keeps the window open.
 */
using Talribex.Twitter.Api;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Talribex.Twitter.Client
{
    class TwitterRS
    {
        static void Main(string[] args)
        {
            Console.Write("ID:");
            var id = Console.ReadLine();
            Console.Write("Pass:");
            var ps = readPassword();
            Console.Write("Page:");
            // Non-numeric input makes int.Parse throw here, before the try block, so it is not
            // logged.
            int page = int.Parse(Console.ReadLine());

            var methods = new Methods(id, ps);
            Status oldStatus = null;
            try
            {
                // Ascending Id puts the newest reply last, so the title ends on it: Ids 5, 3, 9
                // print as 3, 5, 9 and the title shows 9.
                var stats = methods.GetRepliesStatus(null, null, page).OrderBy(s => s.Id);
                var newTweets = false;
                foreach (var stat in stats)
                {
                    Console.ForegroundColor = ConsoleColor.Magenta;
                    Console.Write(stat.User.Screen_name.PadRight(10));
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine(stat.Created_at.ToString() + "\tID:" + stat.Id);
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine("\t" + stat.Text);

                    Console.Title = stat.User.Screen_name + ":" + stat.Text;
                    newTweets = true;
                    oldStatus = new Status { Id = stat.Id + 1 };
                }
                if (newTweets) Console.Beep();
            }
            catch (Exception ex)
            {
                // The true argument opens in append mode, so entries from earlier runs are kept.
                using (var writer = new StreamWriter("./errlog.txt", true, Encoding.GetEncoding("shift-jis")))
                {
                    Console.WriteLine("エラー : "+ex.Message);
                    writer.WriteLine(DateTime.Now.ToString());
                    writer.WriteLine("HelpLink:" + ex.HelpLink);
                    writer.WriteLine("Message:" + ex.Message);
                    writer.WriteLine("Source:" + ex.Source);
                    writer.WriteLine("【StackTrace】");
                    writer.WriteLine(ex.StackTrace);
                    writer.WriteLine();
                }
            }

            //クライアントを終了するかをうまく判別できないので
            Console.ReadLine();
        }

        /// <summary>
        /// Reads keys without echo until Enter, drawing a star per character; Backspace or Delete
        /// drops the last character and blanks its star.
        /// </summary>
        private static string readPassword()
        {
            //BackSpaceとDeleteを入力できるように
            ConsoleKeyInfo key;
            StringBuilder password = new StringBuilder();
            while (true)
            {
                key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Backspace || key.Key == ConsoleKey.Delete)
                {
                    // With nothing typed, an erase key is ignored so the cursor never moves back
                    // into the prompt.
                    if (password.Length == 0)
                        continue;
                    Console.CursorLeft--;
                    // Writing the space advances the cursor, so it is moved back again below.
                    Console.Write(' ');
                    if (!(password.Length < 1))
                        Console.CursorLeft--;

                    password.Remove(password.Length - 1, 1);
                }
                else if (key.Key == ConsoleKey.Enter)
                    break;
                else
                {
                    Console.Write('*');
                    password.Append(key.KeyChar);
                }
            }
            Console.WriteLine();
            return password.ToString();
        }
    }
}
