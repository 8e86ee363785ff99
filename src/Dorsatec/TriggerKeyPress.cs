/*
 * Maps hardware key codes to jumps in an app's flow. init builds KeyProp entries from one
 * ';'-separated property. checkKey jumps to and runs the action of the first entry matching the
 * key code. It does this only between activate and deactivate, and a notify of type 8 ends it
 * early when autoDeactivate is set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using JaltaRio;

namespace Dorsatec
{
	public class KeyProp 
	{
		public string key ;
        public int keyCode;
		public string gotoAction ;
	}

	/// <summary>
	/// Summary description for TriggerKeyPress.
	/// </summary>
	public class TriggerKeyPress : Trigger
	{
		MainForm parent;
		public AppPanel appPanel;
		public string name;
		bool active = false ;
        bool autoDeactivate = false;
		List<KeyProp> keys = new List<KeyProp>() ;
		
        public TriggerKeyPress(MainForm context)
		{ 
			parent = context ;
		}
		
        public void init(List<string> properties) 
		{
            autoDeactivate = DorsatecUtils.asBoolean("$0215", properties);

			List<string> propValue = DorsatecUtils.getList(DorsatecUtils.asString("$0002", properties), ';') ;
			// Items come in groups of four, and the first item of each group is unused. Integer
			// division drops a trailing partial group, so 9 items give 2 keys. Convert.ToInt32
			// throws on a non-numeric key code.
			int i = propValue.Count/4 ;
			for (int idx=0; idx<i; idx++)
			{
				KeyProp prop = new KeyProp() ;
				prop.key = propValue[idx*4+1] ;	
				prop.gotoAction = propValue[idx*4+2] ;	
				prop.keyCode = Convert.ToInt32(propValue[idx*4+3]);
				keys.Add(prop) ;
			}
		}

		public int activate(ActionSynce sub) {
			active = true ;
			return ActionFlow.CONTINUE ;
		}

		public void deactivate() {
			active = false ;
		}

        public string getName()
		{
			return name ;
		}

		public void notify(int type) {
            if (type == 8) {
                if (autoDeactivate == true)
                    active = false;
            }
		}	
		
		public bool checkKey(int keyCode) {
            if (active) {	    
			    for (int i=0; i<keys.Count; i++)
			    {					    
					if (keys[i].keyCode == keyCode)
					{
						appPanel.goToAction(keys[i].gotoAction) ;
						appPanel.run() ;
						return true ;
					}
			    }
            }
			
			return false ;
		}
	}
}
