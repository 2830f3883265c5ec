// Stand-in for the vendor's account / sign-in / billing SDK (OrderPaySys.Sdk), which can't be had here.
// Sign-in never succeeds on its own: asked to sign in, it reports the sign-in as cancelled and nobody is
// signed in. Only SignInForTesting, called by a test or a try, signs a user in. Usage events are appended,
// with their key/value pairs, to the file named by EventLogPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OrderPaySys.Sdk
{
    public abstract class OrderPayLoginCallback
    {
        public abstract void OnLoginSuccess(string userId, bool isAnonymous);

        public abstract void OnLoginCancelled();
    }

    public sealed class OrderPayClient : IDisposable
    {
        private static readonly List<OrderPayClient> Clients = new List<OrderPayClient>();
        private static string _signedInUser;

        public OrderPayClient(string appId)
        {
            AppId = appId;
            Language = "en-US";
            lock (Clients)
            {
                Clients.Add(this);
            }
        }

        /// <summary>(reason, isAnonymous): reason is "login", "logout" or "expired".</summary>
        public event Action<string, bool> SessionChanged;

        public string AppId { get; private set; }
        public string Language { get; set; }
        public bool IsLoggedIn { get { return _signedInUser != null; } }
        public string UserId { get { return _signedInUser; } }

        /// <summary>The store market of the account; this stand-in has only the standard one.</summary>
        public string MarketName { get { return "standard"; } }

        /// <summary>The local file that receives usage events: one line per event.</summary>
        public static string EventLogPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrderPaySys", "events.log");
            }
        }

        /// <summary>For tests and tries only: signs a user in, as a successful sign-in would (null signs out).</summary>
        public static void SignInForTesting(string userId)
        {
            _signedInUser = userId;
            OrderPayClient[] clients;
            lock (Clients)
            {
                clients = Clients.ToArray();
            }
            foreach (OrderPayClient client in clients)
            {
                var handler = client.SessionChanged;
                if (handler != null)
                {
                    handler(userId == null ? "logout" : "login", false);
                }
            }
        }

        /// <summary>Shows the sign-in; the stand-in has no sign-in service, so it ends cancelled.</summary>
        public void ShowLogin(IWin32Window owner, OrderPayLoginCallback callback)
        {
            if (IsLoggedIn)
            {
                callback.OnLoginSuccess(_signedInUser, false);
                return;
            }
            callback.OnLoginCancelled();
        }

        public void ShowAccountCenter(IWin32Window owner)
        {
            MessageBox.Show(owner, "Account: " + _signedInUser + Environment.NewLine + "Market: " + MarketName, "OrderPay");
        }

        public void TrackEvent(string eventName, IDictionary<string, string> properties)
        {
            string line = DateTime.UtcNow.ToString("o") + "\t" + eventName + "\t" +
                string.Join("\t", properties.Select(p => p.Key + "=" + p.Value));
            lock (Clients)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(EventLogPath));
                File.AppendAllText(EventLogPath, line + Environment.NewLine);
            }
        }

        public void Dispose()
        {
            lock (Clients)
            {
                Clients.Remove(this);
            }
        }
    }
}
