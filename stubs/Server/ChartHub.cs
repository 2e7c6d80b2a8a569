// Stand-in for the app's own server: the SignalR hub at /chartHub that the app's SignalRViewModel sends the live chart to.
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace loadpad.Server
{
    // Calls with a credential are answered Message("") when it checks, an error text otherwise; they name the
    // device's session, and what the session's calls carry is kept in hub/<session id>.jsonl.
    public class ChartHub : Hub
    {
        private readonly OwnServer server;

        public ChartHub(OwnServer server)
        {
            this.server = server;
        }

        public Task TestConnectMessage(int patientIdLength, byte[] crypt) => CheckAsync(patientIdLength, crypt);

        public async Task ServicePass(string[] colors, int[] head, string deviceName, int patientIdLength, byte[] crypt, byte devCount, int sessionId)
        {
            if (await CheckAsync(patientIdLength, crypt))
            {
                Keep(deviceName, sessionId, new { call = "ServicePass", deviceName, colors, head, devCount });
            }
        }

        public async Task AdditonalServiceMessage(string deviceName, int patientIdLength, byte[] crypt, int sessionId, float[] head)
        {
            if (await CheckAsync(patientIdLength, crypt))
            {
                Keep(deviceName, sessionId, new { call = "AdditonalServiceMessage", deviceName, head });
            }
        }

        public async Task UsePressureMessage(string deviceName, int patientIdLength, byte[] crypt, int sessionId, float[] areas, double maxPressure)
        {
            if (await CheckAsync(patientIdLength, crypt))
            {
                Keep(deviceName, sessionId, new { call = "UsePressureMessage", deviceName, areas, maxPressure });
            }
        }

        public void Send(float[] times, float[] forces, int[] head, string deviceName, string patientId)
        {
            if (Context.Items.TryGetValue(deviceName, out object session))
            {
                server.Keep((int)session, new { call = "Send", deviceName, patientId, times, forces, head });
            }
        }

        public void Stop(string deviceName, string patientId)
        {
            if (Context.Items.TryGetValue(deviceName, out object session))
            {
                server.Keep((int)session, new { call = "Stop", deviceName, patientId });
            }
        }

        private void Keep(string deviceName, int sessionId, object call)
        {
            Context.Items[deviceName] = sessionId;
            server.Keep(sessionId, call);
        }

        // The blob: the patient ID in UTF-16 (patientIdLength characters), then the password in 3DES-ECB, IV, IV length.
        private async Task<bool> CheckAsync(int patientIdLength, byte[] crypt)
        {
            int idBytes = patientIdLength * 2;
            bool ok = crypt != null && idBytes >= 0 && idBytes <= crypt.Length
                && Credential.Check(crypt[..idBytes], crypt[idBytes..], server.Options, true);
            await Clients.Caller.SendAsync("Message", ok ? "" : "Wrong patient ID or password");
            return ok;
        }
    }
}
