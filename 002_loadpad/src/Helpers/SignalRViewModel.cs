/*
 * Wraps a SignalR hub connection to the chart hub on the configured server and sends measurement,
 * service and stop messages to it. Each send method checks the connection, then queues an Action.
 * A dedicated thread drains that queue every 200 ms while connected and exits once Dispose sets
 * the disposed flag. Queued actions are async lambdas, so the thread starts each hub call without
 * waiting for it to finish. ReConnect builds a new connection and must re-run SetupEvents, because
 * handlers belong to the connection object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Classes;
using CommonLib.Interfaces;
using loadpad.Classes;
using loadpad.Interfaces;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Xamarin.Forms;

namespace loadpad.Helpers;

public class SignalRViewModel : BaseModelClass, IDisposable
{
    public static object _lock = new object();

    private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

    /// <summary>
    /// A Thread can be started only once, so Connect starts it only while it is Unstarted, and
    /// later connections reuse the running loop.
    /// </summary>
    private readonly Thread _thread = new Thread(ThreadStart);

    private bool isConnected;

    private bool _disposed;

    private const int SendInterval = 200;

    private HubConnection SRHubConnection { get; set; }

    public float[] FMessage { get; set; }

    public bool DisableMessage { get; set; }

    public Image image { get; set; }

    public bool TestConnection { get; private set; }

    public bool HubIsConnected => SRHubConnection.State == HubConnectionState.Connected;

    public string ConnectionString => "http://" + LibGlobalSettings.Settings.Server_IP.Trim(' ') + "/chartHub";

    public bool IsConnected
    {
        get
        {
            // Both the local flag and the hub state must agree, so a dropped link reads false even
            // before the Closed handler clears the flag.
            if (isConnected)
            {
                return HubIsConnected;
            }

            return false;
        }
        set
        {
            if (isConnected != value)
            {
                isConnected = value;
                RaisePropertyChanged("IsConnected");
            }
        }
    }

    public Command SendMessageCommand { get; }

    public SignalRViewModel()
    {
        // With a server address of three characters or fewer, no connection is built and no test
        // message is queued.
        if (LibGlobalSettings.Settings.Server_IP.Length <= 3)
        {
            return;
        }

        string token = "<access-token>";
        SRHubConnection = new HubConnectionBuilder().WithUrl(ConnectionString, delegate (HttpConnectionOptions options)
        {
            options.AccessTokenProvider = () => Task.FromResult(token);
        }).Build();
        TestConnection = false;
        SetupEvents();
        // The test message waits in the queue until Connect succeeds and the worker drains it.
        SendMessage();
    }

    public async Task Connect()
    {
        if (IsConnected)
        {
            return;
        }

        try
        {
            await SRHubConnection.StartAsync();
            // The worker is started before IsConnected is set, so it drains nothing until the flag
            // is set. If StartAsync throws, the error is logged and IsConnected stays false.
            if (_thread.ThreadState == System.Threading.ThreadState.Unstarted)
            {
                _thread.Start(this);
            }

            IsConnected = true;
        }
        catch (Exception ex)
        {
            App.Logger.WriteDebugLog("Exception in Connect", ex);
        }
    }

    public async Task ReConnect()
    {
        if (LibGlobalSettings.Settings.Server_IP.Length <= 3)
        {
            return;
        }

        // Clearing the flag first stops the worker from draining while the old connection is
        // disposed.
        IsConnected = false;
        if (SRHubConnection != null)
        {
            await SRHubConnection.DisposeAsync();
        }

        await Task.Yield();
        SRHubConnection = new HubConnectionBuilder().WithUrl(ConnectionString, delegate (HttpConnectionOptions options)
        {
            options.AccessTokenProvider = () => Task.FromResult("<access-token>");
        }).Build();
        // The new connection has no handlers yet, so they are attached before connecting.
        SetupEvents();
        await Connect();
    }

    public async Task Disconnect()
    {
        if (IsConnected)
        {
            // The worker stops draining; queued actions stay in the queue and run after a later
            // successful Connect.
            IsConnected = false;
            await SRHubConnection.StopAsync();
        }
    }

    private void SendMessage()
    {
        _queue.Enqueue(async delegate
        {
            try
            {
                FMessage = new float[3] { 1.1f, 2.2f, 3.3f };
                string patientID = LibGlobalSettings.Settings.PatientID;
                byte[] crypt = CryptClass.GetCrypt(true, true);
                // Sends the length of the patient ID, not the ID itself, together with the bytes
                // from CryptClass.GetCrypt.
                await SRHubConnection.InvokeAsync("TestConnectMessage", patientID.Length, crypt);
            }
            catch (Exception)
            {
                App.Logger.WriteDebugLog("Exception in SendMessage");
            }
        });
    }

    public void SendRealtimeMessage(float[] time, float[] value, int framescount, int senscount, int multySensorlayout, string DeviceName, string UserName)
    {
        if (!IsConnected)
        {
            return;
        }

        _queue.Enqueue(async delegate
        {
            try
            {
                // The connection is checked again when the action runs, since it may have dropped
                // while the action waited in the queue.
                if (IsConnected)
                {
                    // Header order is frame count, sensor count, then layout.
                    int[] messageHead = new int[3] { framescount, senscount, multySensorlayout };
                    await SRHubConnection.InvokeAsync("Send", time, value, messageHead, DeviceName, UserName);
                }
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("Exception in SendRealtimeMessage", e);
            }
        });
    }

    public void SendServiceMessage(string[] colors, int senscount, int maxForce, int multy, string DeviceName, string UserName, byte DevCount, int sessionID)
    {
        if (!IsConnected)
        {
            return;
        }

        _queue.Enqueue(async delegate
        {
            try
            {
                if (IsConnected)
                {
                    int[] messageHead = new int[3] { senscount, maxForce, multy };
                    byte[] crypt = CryptClass.GetCrypt(true, true);
                    await SRHubConnection.InvokeAsync("ServicePass", colors, messageHead, DeviceName, UserName.Length, crypt, DevCount, sessionID);
                }
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("Exception in SendServiceMessage", e);
            }
        });
    }

    public void SendAddServMessage(IBleDevice device, string DeviceName, string UserName, int sessionID)
    {
        if (!IsConnected)
        {
            return;
        }

        _queue.Enqueue(async delegate
        {
            try
            {
                if (IsConnected)
                {
                    byte[] crypt = CryptClass.GetCrypt(true, true);
                    // Eight settings in a fixed order, all passed as floats; their position is
                    // what identifies each value.
                    float[] messagehead = new float[8]
                    {
                        LibGlobalSettings.Settings.LowerLimit,
                        (float)LibGlobalSettings.Settings.MaxForce,
                        device.StoredScanPeriod,
                        LibGlobalSettings.Settings.BodyWeight,
                        LibGlobalSettings.Settings.LowerThresholdMeasure,
                        LibGlobalSettings.Settings.CadenceOverSecs,
                        LibGlobalSettings.Settings.MaxCycle,
                        LibGlobalSettings.Settings.MinCycle
                    };
                    await SRHubConnection.InvokeAsync("AdditonalServiceMessage", DeviceName, UserName.Length, crypt, sessionID, messagehead);
                }
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("Exception in SendAddServMessage", e);
            }
        });
    }

    public void SendPressureMessagee(IBleDevice device, string DeviceName, string UserName, int sessionID)
    {
        if (!IsConnected)
        {
            return;
        }

        _queue.Enqueue(async delegate
        {
            try
            {
                if (IsConnected)
                {
                    byte[] crypt = CryptClass.GetCrypt(true, true);
                    IZone[] zones = device.Zones;
                    float[] array = new float[zones.Length];
                    for (int i = 0; i < zones.Length; i++)
                    {
                        array[i] = zones[i].Area.ValueM;
                    }

                    await SRHubConnection.InvokeAsync("UsePressureMessage", DeviceName, UserName.Length, crypt, sessionID, array, LibGlobalSettings.Settings.MaxPressure);
                }
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("Exception in SendPressureMessagee", e);
            }
        });
    }

    public void SendStopMessage(string DeviceName, string UserName)
    {
        if (!IsConnected)
        {
            return;
        }

        // The outer try only guards the enqueue; failures of the hub call are caught and logged
        // inside the lambda.
        try
        {
            _queue.Enqueue(async delegate
            {
                try
                {
                    if (IsConnected)
                    {
                        await SRHubConnection.InvokeAsync("Stop", DeviceName, UserName);
                    }
                }
                catch (Exception e)
                {
                    App.Logger.WriteDebugLog("Exception in SendStopMessage", e);
                }
            });
        }
        catch (Exception e)
        {
            App.Logger.WriteDebugLog("Exception in SendStopMessage", e);
        }
    }

    private void SetupEvents()
    {
        SRHubConnection.Closed += async delegate (Exception error)
        {
            IsConnected = false;
            // A null error means the connection was stopped rather than lost, so no retry follows.
            // Otherwise one reconnect is tried after 5 s, and a failure there is only logged.
            if (error != null)
            {
                await Task.Delay(5000);
                await Connect();
            }
        };
        SRHubConnection.On("Receive", delegate (string user, float[] message)
        {
        });
        SRHubConnection.On("Disable", delegate (string handler)
        {
            DisableMessage = true;
        });
        SRHubConnection.On("Message", delegate (string message)
        {
            // An empty message means the test passed. A null message counts as failed and shows
            // the not-connected image, because null < 1 is false.
            TestConnection = message == "";
            if (image != null)
            {
                image.Source = ((message?.Length < 1) ? "connected.png" : "not_connected.png");
            }

            if (!TestConnection)
            {
                // The toast is posted to the UI thread because hub handlers do not run on it.
                Device.BeginInvokeOnMainThread(delegate
                {
                    DependencyService.Get<IMainActivity>().MakeLongToast("Web Server: " + message);
                });
            }
        });
    }

    private static void ThreadStart(object obj)
    {
        if (!(obj is SignalRViewModel signalRViewModel))
        {
            return;
        }

        while (!signalRViewModel._disposed)
        {
            // While disconnected, queued actions are kept rather than dropped, and they run once
            // the connection is back.
            if (signalRViewModel.IsConnected)
            {
                while (signalRViewModel._queue.TryDequeue(out Action send))
                {
                    // Each action returns at its first await, so several hub calls can be in
                    // flight at once.
                    send?.Invoke();
                }
            }

            Thread.Sleep(SendInterval);
        }
    }

    public async void Dispose()
    {
        // Pending messages are dropped, and the worker exits after its current sleep. Because this
        // method is async void, the caller does not wait for the hub to stop.
        _queue.Clear();
        _disposed = true;
        await Disconnect();
    }
}
