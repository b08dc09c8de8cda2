using System;
using System.Collections.Concurrent;
using System.ServiceProcess;
using System.Threading;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// One thread, two ways in: the service command thread (start / stop /
    /// custom controls) and the session controller's own posts. Each posts a
    /// closure to one queue; the single worker drains it, drives the
    /// controller's Tick every second in between, and quits the moment the
    /// session is gone.
    /// </summary>
    sealed class AgentHost
    {
        readonly SessionController _ctl;
        readonly ISystemOps _ops;
        readonly BlockingCollection<Action> _q = new BlockingCollection<Action>();
        readonly Action _onFinished;
        Thread _thread;

        public AgentHost(ISystemOps ops, IRelay relay, Paths paths, Action onFinished)
        {
            _ops = ops;
            _onFinished = onFinished;
            _ctl = new SessionController(ops, relay, paths,
                delegate(Action a) { try { _q.Add(a); } catch (InvalidOperationException) { } });
        }

        public void Start(string[] args)
        {
            _thread = new Thread(delegate() { Run(args); });
            // A background thread, so this thread alone never keeps the process alive.
            _thread.IsBackground = true;
            _thread.Name = "remote-support";
            _thread.Start();
        }

        void Safe(Action a)
        {
            // Logs the error and carries on, so one failing action or tick never ends the loop.
            try { a(); }
            catch (Exception e) { _ops.Log("agent error: " + e); }
        }

        void Run(string[] args)
        {
            Safe(delegate() { _ctl.Begin(args); });
            while (!_ctl.Finished)
            {
                Action a;
                // The wait is at most one second. Tick also runs after every action, so under load
                // it can run more often than once a second.
                if (_q.TryTake(out a, 1000)) Safe(a);
                // Rechecked because the action that just ran may have finished the session.
                if (!_ctl.Finished) Safe(_ctl.Tick);
            }
            // Adding is completed before _onFinished runs, so a late post from the service thread
            // is dropped rather than left in the queue.
            _q.CompleteAdding();
            if (_onFinished != null) _onFinished();
        }

        public void Command(int code)
        {
            Post(delegate()
            {
                // Windows delivers custom control codes 128 to 255 here. Any code other than these
                // four is ignored.
                if (code == 128) _ctl.Close("user", false);
                else if (code == 129) _ctl.Extend();
                else if (code == 130) _ctl.Refresh();
                else if (code == 131) _ctl.ScreenRequest();
            });
        }

        void Post(Action a)
        {
            try { _q.Add(a); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The service is stopping from the outside. Closing through us keeps
        /// the teardown's notification and reason, within the time budget the
        /// service gave us.
        /// </summary>
        public void StopFromOutside(int waitMs)
        {
            Post(delegate()
            {
                // Skipped when the session is already closed, so a stop does not close it twice.
                if (_ctl.St.Status != "closed") _ctl.Close("service-stopped", false);
            });
            // Join gives up after waitMs. The method returns whether or not the worker has ended.
            if (_thread != null) _thread.Join(waitMs);
        }

        public void Shutdown(int waitMs)
        {
            Post(delegate() { _ctl.Detach(); });
            if (_thread != null) _thread.Join(waitMs);
        }
    }

    /// <summary>The service shell: name, start/stop, the custom controls.</summary>
    sealed class AgentService : ServiceBase
    {
        AgentHost _host;
        volatile bool _selfStopping;

        public AgentService()
        {
            ServiceName = "TorromexRemoteSupport";
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            Paths paths = Paths.ForThisExe();
            // A crashed run's leftovers are none of this run's business.
            SystemOps.CleanOldFiles(paths);
            SystemOps ops = new SystemOps(paths);
            Relay relay = new Relay("https://admin.torromex.com", ops.Log, 3322);

            _host = new AgentHost(ops, relay, paths, delegate()
            {
                // Set before Stop so that OnStop sees it and returns without posting a second
                // close.
                _selfStopping = true;
                // Queued to the pool so the worker thread can return instead of waiting on the
                // stop. Any exception from Stop is swallowed.
                ThreadPool.QueueUserWorkItem(delegate(object _) { try { Stop(); } catch { } });
            });
            _host.Start(args);
        }

        protected override void OnStop()
        {
            if (_selfStopping) return;   // the session already ended itself
            // The 85 s join stays 5 s inside the 90 s of extra time requested.
            RequestAdditionalTime(90000);
            if (_host != null) _host.StopFromOutside(85000);
        }

        protected override void OnShutdown()
        {
            if (_host != null) _host.Shutdown(15000);
        }

        protected override void OnCustomCommand(int command)
        {
            if (_host != null) _host.Command(command);
        }
    }
}
