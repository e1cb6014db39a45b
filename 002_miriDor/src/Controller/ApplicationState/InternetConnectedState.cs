/*
 * Reports whether the service host can be reached by opening a TCP connection to it. The host
 * address is resolved once and cached. When a probe fails, a 5-second timer runs repeated probes;
 * the first success raises OnChange with true and stops the timer.
 */
using System;
using System.Net;
using miriDor.Settings;
using System.Net.Sockets;

namespace miriDor.Controller.ApplicationState
{
    class InternetConnectedState : IState
    {
        #region IState Members

        public event StateChangeHandler OnChange;

        IPAddress ipAddress;
        System.Timers.Timer offlineTimer;

        public InternetConnectedState()
        {
            try
            {
                // A DNS failure here is swallowed; Evaluate resolves again while the address is
                // still null.
                ipAddress = Dns.GetHostAddresses(Constants.VelvetoHost)[0];
            }
            catch (Exception)
            { }
        }

        public State State
        {
            get { return State.InternetConnected; }
        }

        public bool Evaluate()
        {
            try
            {
                if (ipAddress == null)
                    ipAddress = Dns.GetHostAddresses(Constants.VelvetoHost)[0];

                // Probes reachability by opening the service's TCP port (443 for its https URL) with
                // a 5-second wait. Each call can block its caller for up to 5 s.
                Socket s = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                var sar = s.BeginConnect(ipAddress, new Uri(Constants.VelvetoHostUrl).Port,null,null);
                // Whatever the wait returns, s.Connected afterwards tells whether the connection
                // finished within the 5 s.
                sar.AsyncWaitHandle.WaitOne(5000, true);
                bool isConnected = s.Connected;
                s.Close();

                if (!isConnected)
                {
                    StartTimer();
                }

                return isConnected;
            }
            catch (Exception e)
            {
                // Any failure, DNS included, counts as offline and starts the retry timer.
                StartTimer();
                return false;
            }

        }


        private void StartTimer()
        {
            // Keeps a single running timer, so repeated failed probes do not stack timers.
            if (offlineTimer != null && offlineTimer.Enabled == true)
                return;

            offlineTimer = new System.Timers.Timer(5000);
            offlineTimer.Elapsed += new System.Timers.ElapsedEventHandler(offlineTimer_Elapsed);
            offlineTimer.Start();
        }

        private void StopTimer()
        {
            if (offlineTimer != null && offlineTimer.Enabled == true)
            {
                offlineTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on a timer thread every 5 s while offline; an offline result just waits for the
        /// next tick.
        /// </summary>
        private void offlineTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            bool isOnline = Evaluate();
            if (isOnline)
            {
                OnChange(this.State, true);
                StopTimer();
            }
        }
        #endregion
    }
}
