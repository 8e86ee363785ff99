/*
 * Fires once, interval milliseconds after activate, then moves the form's active panel to the
 * configured action and runs it on the UI thread. Calling activate again restarts the countdown,
 * and deactivate makes a pending firing do nothing.
 */
using System.Collections.Generic;
using System.Threading;
using JaltaRio;

namespace Dorsatec
{
    public class TriggerTimer : Trigger
    {

        private MainForm parent;

        public string name;


        private string gotoAction;

        private int interval;

        private System.Threading.Timer timer;

        private bool stop = false;


        public TriggerTimer(MainForm context)
        {
            parent = context;
        }

        public void init(List<string> properties)
        {
            gotoAction = DorsatecUtils.asString("$0002", properties);
            interval = DorsatecUtils.asInteger("$0003", properties);
        }

        public int activate(ActionSynce sub)
        {
            stop = false;
            if (timer != null) timer.Dispose();
            // A period of Timeout.Infinite makes this a one-shot timer. Disposing the old timer
            // first keeps a re-activation from leaving two countdowns running.
            timer = new System.Threading.Timer(new TimerCallback(timerMain_Tick), null, interval, Timeout.Infinite);
            return ActionFlow.CONTINUE;
        }

        public void deactivate()
        {
            stop = true;
        }



        public string getName()
        {
            return name;
        }

        public void notify(int type)
        {
        }

        private void TimerProcess()
        {
            parent.activePanel.goToAction(gotoAction);
            parent.activePanel.run();
        }

        private void timerMain_Tick(object stateInfo)
        {
            if (!stop)
            {
                if (parent.InvokeRequired)
                {
                    // The callback runs on a thread-pool thread, so the panel work is marshalled
                    // onto the form's thread with a blocking Invoke.
                    parent.Invoke(new ThreadStart(() => { TimerProcess(); }));
                }
                else
                {
                    TimerProcess();
                }
            }
        }
    }
}
