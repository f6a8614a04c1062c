/*
 * Posts one status through the Talribex Twitter API, taking credentials and text from arguments or
 * console prompts. Over-long text first raises a Yes/No dialog, then the posted status is printed.
 */
using System;
using Talribex.Twitter.Api;
using System.Windows.Forms;

namespace TwitterUploader
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string id = "";
            string pw = "";
            string str = "";


            // Fewer than three arguments means no status words were given, so all three values are
            // prompted for.
            if (args.Length < 3)
            {
                Console.Write ("ID:");
                id = Console.ReadLine ();
                Console.Write ("Pass:");
                pw = Console.ReadLine ();
                Console.Write ("Status:");
                str = Console.ReadLine ();
            }
            else
            {
                id = args[0];
                pw = args[1];

                // Arguments from index 2 on become one space-joined status; TrimEnd removes the
                // final added space.
                for (int i = 2; i < args.Length; i++)
                {
                    str =str + args[i] + " ";
                }

                str = str.TrimEnd ();
            }

            Methods met = new Methods(id, pw);

            if (str.Length > 140)
            {
                // Any answer but Yes copies the text to the clipboard and exits without posting.
                if(MessageBox.Show("文字数が140文字以上あるよ。投稿が切れちゃうよ。そのまま投稿する？\nいいえを選んだらメッセージをクリップボードの入れて終わるよ。","TwitterUploader",MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    Clipboard.SetText(str);
                    return;
                }
            }

            Status r = met.UpdateStatus(str);

            Console.WriteLine(r.Id.ToString() + "\t" + r.Created_at.ToString());
            Console.WriteLine(r.Text);

            // Waits for Enter before exiting.
            Console.ReadLine();
        }
    }
}
