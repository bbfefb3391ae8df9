/*
 * Runs a one-message connectivity check from a settings snapshot. An empty or "duck" provider
 * passes the message to CallProvider. Any other provider resolves base URL, key and model, then sends a
 * chat-completions payload through PostChat. A missing key or malformed address returns an Error
 * result before any request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Galrivio
{
    internal sealed partial class ShellForm : Form
    {
        private async Task<Dictionary<string, object>> PingChat()
        {
            Dictionary<string, object> settings = SettingsSnapshot();
            string provider = Str(settings, "provider", "duck");
            string model = Str(settings, "model", "");
            // A blank provider counts as the default, so it never reaches the key check.
            if (provider == "duck" || provider == "")
            {
                return await CallProvider(settings, new object[]
                {
                    new Dictionary<string, object>
                    {
                        { "role", "user" },
                        { "content", "Reply with exactly the single word: PONG" }
                    }
                });
            }

            string baseUrl = Str(settings, "baseUrl", "");
            // "baseUrl" wins; "base" is read only when it is blank, and the provider default only
            // when both are.
            if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = Str(settings, "base", "");
            string apiKey = Str(settings, "apiKey", "");
            if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = DefaultBase(provider);
            if (string.IsNullOrWhiteSpace(apiKey)) return Error("Add an API key in Models first.");
            if (string.IsNullOrWhiteSpace(model)) model = DefaultModel(provider);

            Uri endpoint;
            // Trimming slashes makes bases ending "/v1/" and "/v1" both give
            // "/v1/chat/completions"; relative or malformed bases fail here.
            if (!Uri.TryCreate(baseUrl.TrimEnd(new char[] { '/' }) + "/chat/completions", UriKind.Absolute, out endpoint))
                return Error("That base URL is not a valid address.");

            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("model", model);
            payload.Add("messages", new object[]
            {
                new Dictionary<string, object>
                {
                    { "role", "user" },
                    { "content", "Reply with exactly the single word: PONG" }
                }
            });
            // Zero temperature and no streaming ask for one complete reply.
            payload.Add("temperature", 0);
            payload.Add("max_tokens", 12);
            payload.Add("stream", false);

            return await PostChat(endpoint, apiKey, payload, model);
        }
    }
}
