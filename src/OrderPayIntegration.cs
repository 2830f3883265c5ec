/*
 * Wraps one account SDK client, created with a fixed application id, and passes its calls straight
 * through: login state, market name, UI language, the login and account windows, usage events and
 * disposal. The client's session-change notifications are raised again as LoginStateChanged with
 * the same two arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OrderPaySys.Sdk;

namespace St32SwdFlasher
{
    /// <summary>The program's thin wrapper over the OrderPay account SDK: sign-in, account centre and usage events.</summary>
    internal sealed class OrderPayIntegration : IDisposable
    {
        private const string AppId = "st32-multi-swd-flasher";
        private readonly OrderPayClient _client;

        public OrderPayIntegration()
        {
            _client = new OrderPayClient(AppId);
            _client.SessionChanged += delegate(string reason, bool isAnonymous)
            {
                // Copying the event to a local first means a handler removed between the null
                // check and the call can't lead to a call on null.
                var handler = LoginStateChanged;
                if (handler != null)
                {
                    handler(reason, isAnonymous);
                }
            };
        }

        /// <summary>(reason, isAnonymous): reason is "login", "logout" or "expired".</summary>
        public event Action<string, bool> LoginStateChanged;

        public bool IsLoggedIn { get { return _client.IsLoggedIn; } }

        public string MarketName { get { return _client.MarketName; } }

        public void SetLanguage(UiLanguage language)
        {
            // The SDK receives a language code, not the enum value.
            _client.Language = UiTexts.LanguageCode(language);
        }

        public void ShowLoginIfNeeded(IWin32Window owner, OrderPayLoginCallback callback)
        {
            _client.ShowLogin(owner, callback);
        }

        public void ShowAccountCenter(IWin32Window owner)
        {
            _client.ShowAccountCenter(owner);
        }

        /// <summary>Sends a usage event; keyValues holds key, value, key, value...</summary>
        public void Track(string eventName, string[] keyValues)
        {
            // Keys are compared case-sensitively. A repeated key keeps its last value.
            var properties = new Dictionary<string, string>(StringComparer.Ordinal);
            // Reads pairs; a trailing key without a value is dropped. For example, {"a","1","b"}
            // sends only a=1, and a null value is sent as an empty string.
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                properties[keyValues[i]] = keyValues[i + 1] ?? string.Empty;
            }
            _client.TrackEvent(eventName, properties);
        }

        public void Dispose()
        {
            // Disposes the SDK client this instance created.
            _client.Dispose();
        }
    }
}
