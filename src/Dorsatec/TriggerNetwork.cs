/*
 * Holds the app flow until the server answers a ping, then jumps to a configured action. activate
 * starts a worker thread and returns STOP. The thread pings once a second until the reply says ok
 * or deactivate sets the stop flag, which is checked only at the start of each loop pass.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Threading;
using JaltaRio;

namespace Dorsatec
{
	public class TriggerNetwork : Dorsatec.Trigger
	{
		private MainForm parent;

		public String name;

		private String gotoAction;

		private bool stop = false;

		private bool ready = false;

		public TriggerNetwork(MainForm context)
		{
			parent = context;
		}

		public void init(List<String> properties)
		{
			gotoAction = DorsatecUtils.asString("$0002", properties);
		}

		public int activate(ActionSynce sub)
		{
			stop = false;
			ready = false;
			Thread myThread = new Thread(new ThreadStart(ThreadProc));
			myThread.Start();
			return ActionFlow.STOP;
		}

		public void deactivate()
		{
			stop = true;
		}

		public String getName()
		{
			return name;
		}

		public void notify(int type)
		{
		}

        public void ThreadProc()
        {
            try
            {
                while (!ready)
                {
                    if (stop)
                    {
                        break;
                    }

                    checkConnection();
                    if (ready)
                    {

                        // GoToActionAndRun takes no target, so continueAction must be set first;
                        // this call runs on the worker thread.
                        parent.continueAction = gotoAction;
                        parent.GoToActionAndRun();
                        break;
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (System.Exception)
            {

            }
        }

        private void checkConnection()
        {
            try
            {
                String url = "http://203.0.113.10/Apps/AppServer.dll";
                if (!DorsatecUtils.NetServer.Equals(""))
                {
                    url = DorsatecUtils.NetServer;
                }

                JObject j = new JObject();
                j.Add("cmd", "ping");

                String response = DorsatecUtils.HttpRequest(url, j.ToString());
                JObject jo = JObject.Parse(response);

                // A reply whose ok field is anything but "1" clears ready. Any failure, such as no
                // reply or a missing ok field, leaves ready unchanged, and polling continues.
                ready = ((String)jo["ok"]).Equals("1");
            }
            catch (System.Exception)
            {
            }
        }
    }
}
