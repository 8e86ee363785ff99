/*
 * Pauses the app during a USB synchronisation and resumes it afterwards. activate writes usb.cfg
 * in the app folder, closes the shared database connection and starts a one-second poll. The poll
 * waits until that file is shorter than 10 bytes, then reopens the database on the UI thread and
 * resumes the active panel at the action after the sync action. deactivate ends the wait without
 * resuming.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Data.SQLite;
using Newtonsoft.Json.Linq;
using Dorsatec;

namespace JaltaRio
{
	/// <summary>
	/// Summary description for TriggerUsbSync.
	/// </summary>
	class TriggerUsbSync : Trigger 
	{
        MainForm parent ;
	    public string name ;
		ActionSynce sub ;
				
		System.Threading.Timer timer = null ;
		bool stop = false ;
		
        public TriggerUsbSync(MainForm context)
		{
		    parent = context ;
		}

		public int activate(ActionSynce sub) {
									
			this.sub = sub ;

            // The file is overwritten, not appended. Its five newline-terminated lines exceed 10
            // bytes, so the poll keeps waiting until the file is shortened.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(parent.getFolder("") + "usb.cfg", false))
            {
                file.Write(String.Format("{0:yyyy-MM-dd}", System.DateTime.Now) + "\n");
                file.Write(DorsatecUtils.setting.AppID + "\n");
                file.Write(DorsatecUtils.setting.DeviceName + "\n");
                file.Write("CE\n");
                file.Write(MainForm.VERSION + "\n") ;
            }
					
			// Garbage collection and finalizers are forced so that objects still tied to the
			// closed connection are finalized before the sync.
			parent.DBConnection.Close() ;	
			parent.DBConnection = null ;		
			GC.Collect()  ;
			GC.WaitForPendingFinalizers() ;
			
			stop = false ;
			timer = new System.Threading.Timer(new TimerCallback(timerMain_Tick), null, 1000, 1000) ;
			
			return ActionFlow.STOP ;
		}

		public void deactivate() {
			stop = true ;
			if (timer != null) timer.Change(-1, -1);
			DorsatecUtils.deleteUsbSync(parent) ;
			parent.OpenDB() ;
		}

        public string getName()
		{
			return name ;
		}
		
		public void notify(int type) {
		}

		///////////////////////////

		void TimerProcess() {
			parent.OpenDB();
		    parent.activePanel.goToAction(sub.getName());
		    parent.activePanel.goToNextAction();
		    parent.activePanel.run();
		}

		void timerMain_Tick(object stateInfo)
		{       
		    long len ;
            if (stop == false) {
			    len = new System.IO.FileInfo(parent.getFolder("") + "usb.cfg").Length;
    	  		// The timer is disabled first so TimerProcess runs only once. Invoke moves the
    	  		// work to the UI thread, because the timer fires on a thread-pool thread.
    	  		if (len < 10) {
    	  			if (timer != null) timer.Change(-1, -1);
    	  			if (parent.InvokeRequired) {                        
					    parent.Invoke(new MethodInvoker(delegate { TimerProcess(); }));
                    }
                    else
                        TimerProcess() ;

    	  		}
    	  	}
		}
	}
}
