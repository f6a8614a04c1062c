/*
 * Prints each online user's id, screen name and status text, colon-separated, then waits for Enter
 * before exiting.
 */
using System;
using System.Linq;
using Talribex.Twitter.Api;

namespace Test
{
    class Program
    {
        static void Main(string[] args)
        {
            Methods m = new Methods("sample_user", "YOUR_PASSWORD");
            // Select is deferred, so the projection runs as the foreach below enumerates it.
            var users = m.GetOnlineUsers().Select(user => new { Id = user.Id, Screen_name = user.Screen_name, Text = user.Status.Text });
            foreach (var user in users)
            {
                Console.WriteLine("{0}:{1}:{2}", user.Id, user.Screen_name, user.Text);
            }
            Console.ReadLine();
        }
    }
}
