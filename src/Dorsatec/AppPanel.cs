/*
 * Builds and runs one screen flow of the client, either the main app (empty form name) or a named
 * form, from a line-based definition stored in the DorsaTecSystemTable SQLite table. init reads
 * the definition and then fills tables, globals, app properties, variables, printers, triggers and
 * actions, in that order. The actions are then executed in list order by run, with execution
 * stopping when an action returns ActionFlow.STOP. Actions and expressions read and write values
 * by name through getActionValue and setActionValue, which check built-in names, Global slots,
 * variables and then actions. Much of the state is shared through static DorsatecUtils fields, so
 * an app start resets it for every form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using JaltaRio;

namespace Dorsatec
{
	public class AppPanel : Panel
	{
		/// <summary>
		/// Lines of the loaded definition, split on carriage returns; every init step reads its own
		/// begin/end section from this list.
		/// </summary>
		public List<string> rap = new List<string>();
		/// <summary>
		/// Actions in definition order; an action's position here is its index for run, goToAction
		/// and findActionIndex.
		/// </summary>
		public List<Action> actions = new List<Action>();
		public List<Variable> variables = new List<Variable>();
		public List<RapTable> tables = new List<RapTable>();
		public List<Trigger> triggers = new List<Trigger>();
		public List<Print> prints = new List<Print>();
		/// <summary>
		/// Index into actions of the action run executes next; goToAction and goToNextAction move
		/// it.
		/// </summary>
		public int activeActionIndex = 0;
		public MainForm parent;
		public string rapx;
		/// <summary>
		/// Panel that run returns to when this form's last action finishes; it is dereferenced
		/// there, so it must be set before a form runs to its end.
		/// </summary>
		public AppPanel previousScreen = null;
		/// <summary>
		/// True only for the main app definition, which decides whether finishing run logs out or
		/// exits, or returns to previousScreen.
		/// </summary>
		private bool isApp;
		/// <summary>
		/// Screen whose controls are shown; goToAction switches it and changeScreen notifies the
		/// actions on it.
		/// </summary>
		public ActionScreen activeScreen;
		public Action lastAction = null;
		public string serverMessage = "";
		public string syncScreen = "";
		/// <summary>
		/// Set while run is looping and cleared when an action stops the loop.
		/// </summary>
		public bool running;
		/// <summary>
		/// Enables the GlobalN names in getActionValueEx and setActionValue; only initGlobals sets
		/// it.
		/// </summary>
		public bool enableGlobals;
		
		/// <summary>
		/// Stores the owning form, which supplies the database connection, folders and error
		/// reporting, and applies the shared default colour.
		/// </summary>
		public AppPanel(MainForm context)
		{
			parent = context;
			string backPath = parent.getFolder("Images");
			BackColor = DorsatecUtils.defaultColor;
		}
		
		/// <summary>
		/// Loads the definition for formName from the database and initializes this panel. When
		/// check is true, local export tables are also checked against the definition. The panel is
		/// added to DorsatecUtils.screens before the lookup, so it stays registered even when no
		/// record is found and nothing else is set up.
		/// </summary>
		public void init(string formName, bool check)
		{
			rapx = formName;
			DorsatecUtils.screens.Add(this);
			this.Width = parent.displayWidth;
			this.Height = parent.displayHeight;

			SQLiteCommand cmd;
			SQLiteDataReader reader;
			
			// An empty name selects the app record (rectype 'A'); any other name selects the form
			// record (rectype 'F') whose keyfield matches.
			if(formName.Equals("")) {
				// read app config

				cmd = new SQLiteCommand("SELECT datafield FROM DorsaTecSystemTable WHERE rectype = 'E'", parent.DBConnection);
				// A pending 'E' record is copied into the saved settings and then deleted, so it
				// is consumed only once.
				reader = cmd.ExecuteReader();
				if(reader.Read()) {
					DorsatecUtils.setting.Expiry = reader.GetString(0);
					DorsatecUtils.setting.ActivationKey = "Usb communicator";
					DorsatecUtils.setting.Save();
					reader.Close();
					cmd = new SQLiteCommand("DELETE FROM DorsaTecSystemTable WHERE rectype = 'E'", parent.DBConnection);
					cmd.ExecuteNonQuery();
				} else {
					reader.Close();
				}
				
				isApp = true;
				cmd = new SQLiteCommand("SELECT datafield FROM DorsaTecSystemTable WHERE rectype = 'A'", parent.DBConnection);
				reader = cmd.ExecuteReader();
				// The font scale is fixed before any control is created, so every action built
				// later uses 0.75 or 1.0.
				if(DorsatecUtils.setting.DecreaseFonts) {
					DorsatecUtils.fontResize = 0.75f;
				} else {
					DorsatecUtils.fontResize = 1.0f;
				}
			} else {
				isApp = false;
				// read form config
				cmd = new SQLiteCommand("SELECT datafield FROM DorsaTecSystemTable WHERE keyfield = @keyfield AND rectype = 'F'", parent.DBConnection);
				cmd.Parameters.AddWithValue("@keyfield", formName);
				reader = cmd.ExecuteReader();
			}
			
			// Both branches leave an open reader on the chosen record; the definition is its first
			// column.
			if(reader.Read()) {
				// init
				rap = DorsatecUtils.getList2(reader.GetString(0), "\r");
				reader.Close();
				// The steps below run in a fixed order: tables, globals and (for the app only)
				// properties exist before variables, prints and triggers, and actions are created
				// last so that the init notification reaches all of them.
				parent.initScreen(rap);
				if(formName.Equals(""))  {
					parent.initCDS(rap);
				}
				initTables();
				// initProps runs after initGlobals, which writes only the instance flag
				// enableGlobals and no shared state.
				initGlobals();
				if(formName.Equals("")) {
					initProps();
				}
				initVariables();
				initPrints();
				initTriggers();
				initActions();

				// notify all actions on init
				notify(0, "", null);
				
				if(check) {
					checkFromTerminalTables();
				}

				// With loadAll, the app preloads every form as a hidden panel; those nested init
				// calls take the isApp false path and neither show nor run, and only the app panel
				// then runs.
				if(DorsatecUtils.loadAll) {
					if(isApp) {
						reader.Close();
						cmd = new SQLiteCommand("SELECT keyfield FROM DorsaTecSystemTable WHERE rectype = 'F'", parent.DBConnection);
						reader = cmd.ExecuteReader();
						while(reader.Read()) {
							AppPanel newForm = new AppPanel(parent);
							newForm.Visible = false;
							newForm.init(reader.GetString(0), false);
						}
					}								
					if(isApp) {
						this.Visible = true;
						run();
					}
				} else {
					// Without loadAll, the panel being initialized (app or form) is shown and
					// starts running at once.
					this.Visible = true;
					run();
				}								
			} else {
				reader.Close();
			}
		}
		
		/// <summary>
		/// Gathers the export tables of every app and form record, keeping the first table of each
		/// name, and makes sure a local table exists for each. Tables that already hold data and
		/// have rewrite false are only counted when their structure differs; all others are created
		/// directly. If any mismatches are counted, the user is asked once, and on Yes each
		/// mismatched table that still holds data is recreated after a CSV backup.
		/// </summary>
		private void checkFromTerminalTables() {
			List<RapTable> newTables = new List<RapTable>();
			SQLiteCommand cmd = new SQLiteCommand("SELECT datafield FROM DorsaTecSystemTable WHERE rectype = 'A' OR rectype = 'F'", parent.DBConnection);
			SQLiteDataReader reader = cmd.ExecuteReader();
			while(reader.Read()) {
				List<string> rap = DorsatecUtils.getList2(reader.GetString(0), "\r");
				List<string> export = DorsatecUtils.getSection(rap, "export begin", "export end");
				for(int i = 0; i < export.Count; i++) {
					RapTable table = DorsatecUtils.createExportTable(export[i]);
					if(DorsatecUtils.findTable(table.name, newTables) == null) {
						newTables.Add(table);
					}
				}
			}
			reader.Close();
			
			int cnt = 0;
			for(int i = 0; i < newTables.Count; i++) {
				RapTable table = newTables[i];
				// A table is counted only if it holds data, is not marked rewrite and fails the
				// structure check; every other table goes to the create branch.
				if(DorsatecUtils.tableExistsWithData(parent, table, null) && !table.rewrite) {
					if(!DorsatecUtils.tableStructOk(parent, table, this)) {
						cnt++;
					}
				} else {
					// create
					DorsatecUtils.createLocalTable(parent, null, table, "");
				}
			}
			
			if(cnt > 0) {
				// With cnt 2 the prompt reads "... in 2 table(s)."; choosing No leaves every
				// mismatched table unchanged.
				if(MessageBox.Show("There is existing data on the device in " + Convert.ToString(cnt) + " table(s).\n" +
				                   "Old data needs to be removed in order for the new app to run properly.\n" + 
				                   "Remove data?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes) {
					for(int i = 0; i < newTables.Count; i++) {
						RapTable table = newTables[i];
						if(DorsatecUtils.tableExistsWithData(parent, table, null)) {
							if(!DorsatecUtils.tableStructOk(parent, table, this)) {
								// create backup file
								string backupPath = parent.getFolder("backup") + DorsatecUtils.getTableName(table, this) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".csv";
								// create
								DorsatecUtils.createLocalTable(parent, this, table, backupPath);
							}
						}
					}
				}
			}
		}
		
		void dt_Sync(object sender, EventArgs e)
		{
		}
		
		/// <summary>
		/// Executes actions from activeActionIndex until one returns STOP or the index passes the
		/// end of the list. A CONTINUE result leaves the index unchanged, so the next pass runs
		/// whatever index the action left in place, such as a goToAction target. Any other result
		/// advances the index by one.
		/// </summary>
		public void run() {
			running = true;
			while(activeActionIndex < actions.Count) {
				lastAction = actions[activeActionIndex];
				int ret = ActionFlow.STOP;
				try {
					if(DorsatecUtils.profile) {
						// Profiling entries are "action <name>;<tick count>" lines, written out
						// only when the loop stops.
						DorsatecUtils.profileTimes.Add("action " + lastAction.getName() + ";" + Environment.TickCount);
					}
					ret = lastAction.execute();
					// The call stack keeps at most the 100 most recent actions; the oldest entries
					// are removed before each add. An action that throws is not recorded.
					while(DorsatecUtils.callStack.Count >= 100) {
						DorsatecUtils.callStack.RemoveAt(0);
					}
					DorsatecUtils.callStack.Add(lastAction);
				} catch(Exception e) {
					ret = ActionFlow.STOP;
					parent.reportError("Error in action " + lastAction.getName(), e.Message);
				}
				if(ret == ActionFlow.STOP) {
					if(DorsatecUtils.profile) {
						// The profile file is opened in append mode, so each stop adds its entries
						// after those of earlier stops.
						TextWriter tw = new StreamWriter(parent.getFolder("") + "profiler.csv",true);
						for(int i = 0; i < DorsatecUtils.profileTimes.Count; i++) {
							tw.WriteLine(DorsatecUtils.profileTimes[i]);
						}
						tw.Close();
						DorsatecUtils.profileTimes.Clear();
					}
					DorsatecUtils.lastStop = lastAction.getName();
					// Queued clicks are cleared on each stop, so input made while actions ran is
					// not replayed against the waiting screen.
					parent.ClearMouseClickQueue();
					running = false;
					return;
				} else if(ret == ActionFlow.CONTINUE) {
					; // just continue
				} else {
					// default is called when ret is Next
					activeActionIndex++;
				}
			}
			
			// run next app
			if(isApp) {
				if(DorsatecUtils.exitToOS) {
					parent.ExitClient();
				} else {
					parent.logout();
				}
			} else {
				// A finished form hands control back by swapping itself out of pMain for
				// previousScreen. That screen's index then moves past the action that opened the
				// form, and its run loop resumes.
				parent.pMain.Controls.Remove(this);
				parent.activePanel = previousScreen;
				parent.pMain.Controls.Add(previousScreen);
				parent.activePanel.goToNextAction();
				parent.activePanel.run();
			}
		}
		
		/// <summary>
		/// Moves one action past the current one; run on a returning form depends on this to avoid
		/// reopening the same form.
		/// </summary>
		public void goToNextAction() {
			activeActionIndex++;
		}
		
		/// <summary>
		/// Notifies the main form, then sends type 8 to the actions on the still-active screen and
		/// to every trigger, before goToAction replaces that screen.
		/// </summary>
		public void changeScreen() {

			parent.onChangeScreen(); 

			for(int i = 0; i < actions.Count; i++) {
				if(actions[i].getScreen() == activeScreen) {
					actions[i].notify(8, "");
				}
			}

			for(int i = 0; i < triggers.Count; i++) {
				triggers[i].notify(8);
			}

		}
		
		/// <summary>
		/// Sets the next action by exact name. An unknown name is reported and replaced by index 0.
		/// When the target's screen is not hidden and differs from activeScreen, the display
		/// switches and actions on the new screen get notification 11. A hidden target screen
		/// changes only the index, not the visible screen.
		/// </summary>
		public void goToAction(string actionName) {
			int actionIndex = findActionIndex(actionName);
			// if not found, go to the first action
			if(actionIndex == -1) {
				actionIndex = 0;
				parent.reportError("Can not go to action " + actionName, "");
			}

			if(actionIndex != -1) {
				if(!actions[actionIndex].getScreen().hidden) {
					if(actions[actionIndex].getScreen() != activeScreen) {
						ActionScreen prev = activeScreen;
						// changeScreen runs before activeScreen is reassigned, so its type 8
						// notifications go to the outgoing screen's actions.
						activeScreen.appPanel.changeScreen();
						activeScreen = actions[actionIndex].getScreen();
						activeScreen.Visible = true;
						prev.Visible = false;
						activeScreen.Refresh();
						notify(11, "", activeScreen);
					}
				}
				activeActionIndex = actionIndex;
			}
		}

		/// <summary>
		/// Rebuilds every action from the "Action" section in order. Each non-empty, non-integer
		/// line is split into properties; parts[0] is the name, and controlType selects the class.
		/// Visible controls are added to the screen most recently opened by a Newscreen line, or to
		/// the default screen before any Newscreen line. Other actions only join the list.
		/// </summary>
		private void initActions() {
			base.Controls.Clear();
			actions.Clear();
			List<string> actionSection = DorsatecUtils.getSection(rap, "Action begin", "Action end");
			ActionScreen currentForm = newScreen();
			currentForm.name = "DefaultScreen";
			currentForm.appPanel = this;
			activeScreen = currentForm;
			activeActionIndex = 0;
			for(int i = 0; i < actionSection.Count; i++) {
				string parameter = actionSection[i];
				// Empty lines and lines that are a bare integer add no action, so they do not
				// shift action indices.
				if(parameter.Equals("")) {
					continue;
				}
				if(DorsatecUtils.isInt(parameter)) {
					continue; // obsolete attr
				}
				List<string> parts = DorsatecUtils.getProperties(parameter);
				if(DorsatecUtils.controlType(parts, "Label")) {
					ActionText text = new ActionText(parent);
					text.name = parts[0];
					text.appPanel = this;
					text.screen = currentForm;
					text.init(parts);
					currentForm.Controls.Add(text);
					actions.Add(text);
				} else if(DorsatecUtils.controlType(parts, "OutBox")) {
					ActionOutput output = new ActionOutput(parent);
					output.name = parts[0];
					output.appPanel = this;
					output.screen = currentForm;
					output.init(parts);
					currentForm.Controls.Add(output);
					actions.Add(output);
				} else if(DorsatecUtils.controlType(parts, "Barcode Textbox")) {
					// A "Barcode Textbox" whose "$0137" property equals "Check" becomes a
					// clickable ActionInputCheck; any other value gives a plain ActionInput.
					if(DorsatecUtils.asString("$0137", parts) == "Check") {
						ActionInputCheck input2 = new ActionInputCheck(parent);
						input2.name = parts[0];
						input2.appPanel = this;
						input2.screen = currentForm;
						input2.init(parts);
						input2.Click += new EventHandler(input2.check_Click);
						currentForm.Controls.Add(input2);
						actions.Add(input2);
					} else {
						ActionInput input = new ActionInput(parent);
						input.name = parts[0];
						input.appPanel = this;
						input.screen = currentForm;
						input.init(parts);
						currentForm.Controls.Add(input);
						actions.Add(input);
					}
				} else if(DorsatecUtils.controlType(parts, "Button")) {
					ActionButton button = new ActionButton(parent);
					button.name = parts[0];
					button.appPanel = this;
					button.screen = currentForm;
					button.init(parts);
					button.Click += new EventHandler(button.button_Click);
					currentForm.Controls.Add(button);
					actions.Add(button);
					// Buttons are brought to the front so that controls added later on the same
					// screen do not cover them.
					button.BringToFront();
				} else if(DorsatecUtils.controlType(parts, "FileView")) {
					ActionTable table = new ActionTable(parent);
					table.name = parts[0];
					table.appPanel = this;
					table.screen = currentForm;
					table.init(parts);
					currentForm.Controls.Add(table);
					actions.Add(table);
				} else if(DorsatecUtils.controlType(parts, "Files")) {
					ActionSave save = new ActionSave(parent);
					save.name = parts[0];
					save.appPanel = this;
					save.screen = currentForm;
					save.init(parts);
					actions.Add(save);
				} else if(DorsatecUtils.controlType(parts, "Search")) {
					ActionSearch search = new ActionSearch(parent);
					search.name = parts[0];
					search.appPanel = this;
					search.screen = currentForm;
					search.init(parts);
					actions.Add(search);
				} else if(DorsatecUtils.controlType(parts, "Timed")) {
					ActionTime delay = new ActionTime(parent);
					delay.name = parts[0];
					delay.appPanel = this;
					delay.screen = currentForm;
					delay.init(parts);
					actions.Add(delay);
				} else if(DorsatecUtils.controlType(parts, "Holde")) {
					ActionHold hold = new ActionHold(parent);
					hold.name = parts[0];
					hold.appPanel = this;
					hold.screen = currentForm;
					// Holde actions are added without an init call, so they get none of their
					// line's properties.
					actions.Add(hold);
				} else if(DorsatecUtils.controlType(parts, "Gotod")) {
					ActionGoTo gotod = new ActionGoTo(parent);
					gotod.name = parts[0];
					gotod.appPanel = this;
					gotod.screen = currentForm;
					gotod.init(parts);
					actions.Add(gotod);
				} else if(DorsatecUtils.controlType(parts, "Sound")) {
					ActionSound sound = new ActionSound(parent);
					sound.name = parts[0];
					sound.appPanel = this;
					sound.screen = currentForm;
					sound.init(parts);
					actions.Add(sound);
				} else if(DorsatecUtils.controlType(parts, "Mathematical")) {
					ActionOperation operation = new ActionOperation(parent);
					operation.name = parts[0];
					operation.appPanel = this;
					operation.screen = currentForm;
					operation.init(parts);
					actions.Add(operation);
				} else if(DorsatecUtils.controlType(parts, "Comparison")) {
					ActionCompare compare = new ActionCompare(parent);
					compare.name = parts[0];
					compare.appPanel = this;
					compare.screen = currentForm;
					compare.init(parts);
					actions.Add(compare);
				} else if(DorsatecUtils.controlType(parts, "Dialog")) {
					ActionDialog dialog = new ActionDialog(parent);
					dialog.name = parts[0];
					dialog.appPanel = this;
					dialog.screen = currentForm;
					dialog.init(parts);
					actions.Add(dialog);
				} else if(DorsatecUtils.controlType(parts, "Newscreen")) {
					// A Newscreen becomes a child of the panel itself, not of a screen, and is the
					// parent screen for every following action until the next Newscreen.
					ActionScreen form = new ActionScreen(parent);
					form.name = parts[0];
					form.appPanel = this;
					form.init(parts);
					form.Dock = DockStyle.Fill;
					base.Controls.Add(form);
					actions.Add(form);
					currentForm = form;
				} else if(DorsatecUtils.controlType(parts, "LPrint")) {
					ActionPrint print = new ActionPrint(parent);
					print.name = parts[0];
					print.appPanel = this;
					print.screen = currentForm;
					print.init(parts);
					actions.Add(print);
				} else if(DorsatecUtils.controlType(parts, "LImage")) {
					ActionImage img = new ActionImage(parent);
					img.name = parts[0];
					img.appPanel = this;
					img.screen = currentForm;
					img.init(parts);
					actions.Add(img);
				} else if(DorsatecUtils.controlType(parts, "Synce")) {
					ActionSynce sync = new ActionSynce(parent);
					sync.name = parts[0];
					sync.appPanel = this;
					sync.screen = currentForm;
					sync.init(parts);
					actions.Add(sync);
				} else {
					ActionDummy dummy = new ActionDummy(parent);
					dummy.name = parts[0];
					dummy.appPanel = this;
					dummy.screen = currentForm;
					actions.Add(dummy);
					parent.reportError("Unknown action " + parts[1], "");
				}
			}
		}
		
		/// <summary>
		/// Creates triggers from the "triggers" section the same way. Unknown types are reported
		/// but not added. "Info" lines are skipped without error. Only the Synchronization and
		/// KeyPress triggers receive this panel, and UsbSync is not initialized with its
		/// properties.
		/// </summary>
		private void initTriggers() {	
			triggers.Clear();
			List<string> triggerParts;
			List<string> triggersSection = DorsatecUtils.getSection(rap, "triggers begin", "triggers end");
			for(int i = 0; i < triggersSection.Count; i++) {
				string triggerLine = triggersSection[i];
				triggerParts = DorsatecUtils.getProperties(triggerLine);
				if(DorsatecUtils.controlType(triggerParts, "On Network Detection")) {
					TriggerNetwork trigger = new TriggerNetwork(parent);
					trigger.name = triggerParts[0];
					trigger.init(triggerParts);
					triggers.Add(trigger);
				} else if(DorsatecUtils.controlType(triggerParts, "Synchronization")) {
					TriggerSync trigger = new TriggerSync(parent);
					trigger.appPanel = this;
					trigger.name = triggerParts[0];
					trigger.init(triggerParts);
					triggers.Add(trigger);
				} else if(DorsatecUtils.controlType(triggerParts, "UsbSync")) {
					TriggerUsbSync trigger = new TriggerUsbSync(parent);
					trigger.name = triggerParts[0];
					triggers.Add(trigger);
				} else if(DorsatecUtils.controlType(triggerParts, "Scan")) {
					TriggerScan trigger = new TriggerScan(parent);
					trigger.name = triggerParts[0];
					trigger.init(triggerParts);
					triggers.Add(trigger);
				} else if(DorsatecUtils.controlType(triggerParts, "Clear Screen")) {
					TriggerClearScreen trigger = new TriggerClearScreen(parent);
					trigger.name = triggerParts[0];
					trigger.init(triggerParts);
					triggers.Add(trigger);
				} else if(DorsatecUtils.controlType(triggerParts, "KeyPress")) {
					TriggerKeyPress trigger = new TriggerKeyPress(parent);
					trigger.appPanel = this;
					trigger.name = triggerParts[0];
					trigger.init(triggerParts);
					triggers.Add(trigger);
				} else if(DorsatecUtils.controlType(triggerParts, "Info")) {
					// ignore
				} else if(DorsatecUtils.controlType(triggerParts, "CheckVersion")) {
					TriggerCheckVersion trigger = new TriggerCheckVersion(parent);
					trigger.name = triggerParts[0];
					trigger.init(triggerParts);
					triggers.Add(trigger);
				} else if(DorsatecUtils.controlType(triggerParts, "Net Server Message")) {
					TriggerNetMessage trigger = new TriggerNetMessage(parent);
					trigger.name = triggerParts[0];
					trigger.init(triggerParts);
					triggers.Add(trigger);
				} else if(DorsatecUtils.controlType(triggerParts, "Timer")) {
					TriggerTimer trigger = new TriggerTimer(parent);
					trigger.name = triggerParts[0];
					trigger.init(triggerParts);
					triggers.Add(trigger);
				} else {
					parent.reportError("Unknown trigger " + triggerParts[1], "");
				}
			}			
		}
		
		/// <summary>
		/// Creates a fill-docked screen the size of this panel and adds it as a child; initActions
		/// uses it for the default screen.
		/// </summary>
		private ActionScreen newScreen() {
			ActionScreen form = new ActionScreen(parent);
			form.Width = this.Width;
			form.Height = this.Height;
			form.Dock = DockStyle.Fill;
			base.Controls.Add(form);
			return form;
		}

		/// <summary>
		/// Global variables are searched before this panel's variables, so a global hides a local
		/// variable with the same name. Returns null when neither matches.
		/// </summary>
		public Variable findVariable(string name) {
			for(int i = 0; i < DorsatecUtils.globalVariables.Count; i++) {
				if(DorsatecUtils.globalVariables[i].name.Equals(name)) {
					return DorsatecUtils.globalVariables[i];
				}
			}
			
			for(int i = 0; i < variables.Count; i++) {
				if(variables[i].name.Equals(name)) {
					return variables[i];
				}
			}
			return null;
		}
		
		public Variable findGlobalVariable(string name) {
			for(int i = 0; i < DorsatecUtils.globalVariables.Count; i++) {
				if(DorsatecUtils.globalVariables[i].name.Equals(name)) {
					return DorsatecUtils.globalVariables[i];
				}
			}
			return null;
		}
		
		/// <summary>
		/// Only the part before the first dot is matched, e.g. "Input1.text" finds the action named
		/// "Input1"; the first action with that name wins. Null or empty names return null.
		/// </summary>
		public Action findAction(string name) {
			if(name == null || name.Equals("")) {
				return null;
			}
			string actionName = name;
			if(name.IndexOf(".") > -1) {
				actionName = name.Substring(0, name.IndexOf("."));
			}
			for(int i = 0; i < actions.Count; i++) {
				if(actions[i].getName().Equals(actionName)) {
					return actions[i];
				}
			}
			return null;
		}
		
		/// <summary>
		/// Unlike findAction, this matches the whole name with no dot stripping, and returns -1
		/// when nothing matches.
		/// </summary>
		public int findActionIndex(string name) {
			for(int i = 0; i < actions.Count; i++) {
				if(actions[i].getName().Equals(name)) {
					return i;
				}
			}
			return -1;
		}
		
		public Trigger findTrigger(string name) {
			for(int i = 0; i < triggers.Count; i++) {
				if(triggers[i].getName().Equals(name)) {
					return triggers[i];
				}
			}
			return null;
		}
		
		/// <summary>
		/// Writes a value by name, checking in order: fixed server and runtime names, GlobalN
		/// slots, variables, then actions. A dotted name passes the text after the dot to the
		/// action's setValue. A name that resolves to nothing is reported, not thrown.
		/// </summary>
		public void setActionValue(string name, string value) {
			if(name.Equals("NetServer")) {
				DorsatecUtils.NetServer = value;
				return;
			}
			if(name.Equals("IntegrationServer")) {
				DorsatecUtils.IntegrationServer = value;
				return;
			}
			if(name.Equals("CdsApiServer")) {
				DorsatecUtils.CdsApiServer = value;
				return;
			}
			if(name.Equals("CdsServer")) {
				DorsatecUtils.CdsServer = value;
				return;
			}
			if(name.Equals("CdsUserName")) {
				DorsatecUtils.CdsUserName = value;
				return;
			}
			if(name.Equals("CdsPassword")) {
				DorsatecUtils.CdsPassword = value;
				return;
			}
			if(name.Equals("Language")) {
				DorsatecUtils.Language = value;
				return;
			}
			if(name.Equals("LastError")) {
				DorsatecUtils.lastError = value;
				return;
			}
			if(name.Equals("LastScan")) {
				DorsatecUtils.lastScan = value;
				return;
			}
			if(name.Equals("SyncInterval")) {
				// SyncInterval is parsed with int.Parse, so a non-numeric value throws from here.
				DorsatecUtils.syncInterval = int.Parse(value);
				return;
			}
			
			if(enableGlobals && name.Length > 5 && name.Substring(0, 6).Equals("Global")) {
				// Only the single character after "Global" is read and is 1-based, so "Global3"
				// writes globals[2].
				int idx = Convert.ToInt32(name.Substring(6, 1));
				DorsatecUtils.globals[idx-1] = value;
				return;
			}
			
			string actionName = name;
			string parameter = "";
			if(name.IndexOf(".") > -1) {
				actionName = name.Substring(0, name.IndexOf("."));
				parameter = name.Substring(name.IndexOf(".") + 1);
			}

			// search in variables
			Variable variable = findVariable(actionName);
			// A matching variable takes the whole value and any parameter after the dot is
			// ignored.
			if(variable != null) {
				variable.value = value;
				return;
			}
			
			// search in actions
			Action action = findAction(actionName);
			if(action != null) {
				action.setValue(parameter, value);
				return;
			}

			parent.reportError("Can not find action " + name, "");
		}
		
		/// <summary>
		/// Error-reporting wrapper: any failure in getActionValueEx, including an unknown name, is
		/// reported and turned into an empty string.
		/// </summary>
		public string getActionValue(string name) {
			try {
				return getActionValueEx(name);
			} catch(Exception e) {
				parent.reportError(e.Message, "");
				return "";
			}
		}
		
		/// <summary>
		/// Resolves a name to a string, using the same order as setActionValue but with extra
		/// read-only names such as LastStop, AppVersion, ClientId and Platform. Throws when nothing
		/// matches, which lets callers tell a missing name apart from an empty value.
		/// </summary>
		public string getActionValueEx(string name) {
			if(name.Equals("LastError")) {
				return DorsatecUtils.lastError;
			}
			if(name.Equals("LastScan")) {
				return DorsatecUtils.lastScan;
			}
			if(name.Equals("LastStop")) {
				return DorsatecUtils.lastStop;
			}
			if(name.Equals("AppVersion")) {
				return DorsatecUtils.appVersion;
			}
			if(name.Equals("BuildNumber")) {
				return DorsatecUtils.buildNumber.ToString();
			}
			if(name.Equals("IsDev")) {
				return DorsatecUtils.isDev.ToString();
			}
			if(name.Equals("ClientName")) {
				return DorsatecUtils.setting.DeviceName;
			}
			if(name.Equals("ClientId")) {
				return DorsatecUtils.setting.AppID;
			}
			if(name.Equals("ClientVersion")) {
				return MainForm.VERSION;
			}
			if(name.Equals("Platform")) {
				return "CE";
			}
			if(name.Equals("SyncInfo")) {
				return DorsatecUtils.syncInfo;
			}
			if(name.Equals("SyncInterval")) {
				return DorsatecUtils.syncInterval.ToString();
			}
			if(name.Equals("SyncRunning")) {
				// The boolean is returned as "1" or "0", not as True or False.
				return DorsatecUtils.syncRunning == true ? "1" : "0";
			}
			if(name.Equals("NetServer")) {
				return DorsatecUtils.NetServer;
			}
			if(name.Equals("IntegrationServer")) {
				return DorsatecUtils.IntegrationServer;
			}
			if(name.Equals("CdsApiServer")) {
				return DorsatecUtils.CdsApiServer;
			}
			if(name.Equals("CdsServer")) {
				return DorsatecUtils.CdsServer;
			}
			if(name.Equals("CdsUserName")) {
				return DorsatecUtils.CdsUserName;
			}
			if(name.Equals("CdsPassword")) {
				return DorsatecUtils.CdsPassword;
			}
			if(name.Equals("Language")) {
				return DorsatecUtils.Language;
			}
			
			if(enableGlobals && name.Length > 5 && name.Substring(0, 6).Equals("Global")) {
				int idx = Convert.ToInt32(name.Substring(6, 1));
				return DorsatecUtils.globals[idx-1];
			}
			
			string actionName = name;
			string parameter = "";
			if(name.IndexOf(".") > -1) {
				actionName = name.Substring(0, name.IndexOf("."));
				parameter = name.Substring(name.IndexOf(".") + 1);
			}

			// search in variables
			Variable variable = findVariable(actionName);
			if(variable != null) {
				return variable.value;
			}
			
			// search in actions
			Action action = findAction(actionName);
			if(action != null) {
				return action.getValue(parameter);
			}
			
			throw new Exception("Can not find action " + name);
		}
		
		/// <summary>
		/// Import, export, from-server and to-server tables are appended to tables in that order;
		/// findTable lookups over this list therefore see the import tables first.
		/// </summary>
		public void initTables() {
			initImportTables();
			initExportTables();
			initFromServerTables();
			initToServerTables();
		}

		/// <summary>
		/// The section counts only when it holds exactly one line; "1" enables Global names. Any
		/// other content leaves enableGlobals unchanged.
		/// </summary>
		private void initGlobals() {
			List<string> globalSection = DorsatecUtils.getSection(rap, "Global_var begin", "Global_var end");
			if(globalSection.Count == 1) {
				enableGlobals = globalSection[0].Equals("1");
			}
		}
		
		/// <summary>
		/// Called only for the app. Resets the shared globals, call stack, timeout and version
		/// fields, then applies the key=value lines of the "app" section. Unrecognized keys are
		/// ignored.
		/// </summary>
		private void initProps() {
			// Global variables are cleared here so that initVariables, which runs next, re-adds
			// them from the app definition.
			DorsatecUtils.globalVariables.Clear();
			DorsatecUtils.callStack.Clear();
			DorsatecUtils.httpTimeout = 60000;
			
			DorsatecUtils.newApi = false;
			DorsatecUtils.appVersion = "";
			DorsatecUtils.buildNumber = 0;
			DorsatecUtils.isDev = 0;
			DorsatecUtils.syncInterval = 0;
			
			List<string> appSection = DorsatecUtils.getSection(rap, "app begin", "app end");
			for(int i = 0; i < appSection.Count; i++) {
				if(appSection[i].StartsWith("SyncInterval=")) {
					DorsatecUtils.syncInterval = int.Parse(appSection[i].Substring(13));
				} else if(appSection[i].StartsWith("NewApi=")) {
					DorsatecUtils.newApi = appSection[i].Substring(7).Equals("1");
				} else if(appSection[i].StartsWith("AppVersion=")) {
					DorsatecUtils.appVersion = appSection[i].Substring(11);
				} else if(appSection[i].StartsWith("BuildNumber=")) {
					DorsatecUtils.buildNumber = Convert.ToInt32(appSection[i].Substring(12));
				} else if(appSection[i].StartsWith("IsDev=")) {
					DorsatecUtils.isDev = Convert.ToInt32(appSection[i].Substring(6));
				} else if(appSection[i].StartsWith("DefaultColor=")) {
					// On a little-endian platform, byte 0 is the lowest byte; e.g. 16744448
					// (0xFF8000) gives bytes 00 80 FF 00 and the colour red 255, green 128, blue
					// 0.
					int color = Convert.ToInt32(appSection[i].Substring(13));
					byte[] colorData = BitConverter.GetBytes(color);
					DorsatecUtils.defaultColor = Color.FromArgb(colorData[2], colorData[1], colorData[0]);
					BackColor = DorsatecUtils.defaultColor;
				} else if(appSection[i].StartsWith("Timeout=")) {
					int timeout = int.Parse(appSection[i].Substring(8));
					// Timeouts are in seconds and only values above 30 replace the 60000 ms
					// default; "Timeout=45" gives 45000 ms.
					if(timeout > 30) {
						DorsatecUtils.httpTimeout = timeout * 1000;
					}
				}
			}
		}
		
		/// <summary>
		/// Parses name=value lines, split at the first '=', so "a=b=c" gives name "a" and value
		/// "b=c". A line without '=' throws.
		/// </summary>
		private void initVariables() {
			// global variables
			List<string> globalVariables = DorsatecUtils.getSection(rap, "globalvariables begin", "globalvariables end");
			for(int i = 0; i < globalVariables.Count; i++) {
				string v = globalVariables[i];
				int p = v.IndexOf("=");
				string name = v.Substring(0, p);
				// A global that already exists keeps its value, so the first declaration wins and
				// later forms do not reset it.
				if(findGlobalVariable(name) == null) {
					Variable variable = new Variable();
					variable.name = name;
					variable.value = v.Substring(p+1);
					DorsatecUtils.globalVariables.Add(variable);
				}
			}
			
			List<string> variablesSection = DorsatecUtils.getSection(rap, "variables begin", "variables end");
			for(int i = 0; i < variablesSection.Count; i++) {
				string v = variablesSection[i];
				int p = v.IndexOf("=");
				string name = v.Substring(0, p);
				// Local variables are always appended, so duplicates are possible and findVariable
				// returns the first one.
				Variable variable = new Variable();
				variable.name = name;
				variable.value = v.Substring(p+1);
				variables.Add(variable);
			}
		}
		
		/// <summary>
		/// Builds one printer per "Printlabel" line. The "$0006" flag chooses between taking the
		/// address from an action name ("$0012") and a literal address ("$0130"). A line that
		/// throws is reported and skipped, and the other printers are still created.
		/// </summary>
		private void initPrints() {
			List<string> printSection = DorsatecUtils.getSection(rap, "Printlabel begin", "Printlabel end");
			for(int i = 0; i < printSection.Count; i++) {
				string parameter = printSection[i];
				List<string> parts = DorsatecUtils.getProperties(parameter);
				try {
					Print print = new Print();
					print.name = parts[0];
					print.bluetooth = DorsatecUtils.asBoolean("$0129", parts);
					print.comPort = DorsatecUtils.asString("$0002", parts);
					if(DorsatecUtils.asBoolean("$0006", parts)) {
						print.ipFromAction = DorsatecUtils.asString("$0012", parts);
					} else {
						print.ip = DorsatecUtils.asString("$0130", parts);
					}
					print.port = DorsatecUtils.asString("$0131", parts);
					prints.Add(print);
				} catch(Exception e) {
					parent.reportError("Error in create prints", e.Message);
				}
			}
		}
		
		private void initImportTables() {
			List<string> importSection = DorsatecUtils.getSection(rap, "import begin", "import end");
			for(int i = 0; i < importSection.Count; i++) {
				RapTable table = DorsatecUtils.createImportTable(importSection[i]);
				tables.Add(table);
			}
		}
		
		private void initExportTables() {
			List<string> exportSection = DorsatecUtils.getSection(rap, "export begin", "export end");
			for(int i = 0; i < exportSection.Count; i++) {
				RapTable table = DorsatecUtils.createExportTable(exportSection[i]);
				tables.Add(table);
			}
		}
		
		private void initFromServerTables() {
			List<string> fromServerSection = DorsatecUtils.getSection(rap, "Fromserver begin", "Fromserver end");
			for(int i = 0; i < fromServerSection.Count; i++) {
				RapTable table = DorsatecUtils.createServerTable(fromServerSection[i]);
				// From-server and to-server tables share one parser; tableType alone tells them
				// apart.
				table.tableType = RapTable.TABLE_TYPE_FROM_SERVER;
				tables.Add(table);
			}
		}
		
		private void initToServerTables() {
			List<string> toServerSection = DorsatecUtils.getSection(rap, "Toserver begin", "Toserver end");
			for(int i = 0; i < toServerSection.Count; i++) {
				RapTable table = DorsatecUtils.createServerTable(toServerSection[i]);
				table.tableType = RapTable.TABLE_TYPE_TO_SERVER;
				tables.Add(table);
			}
		}

		/// <summary>
		/// Same lookup as findTableByName, except that a miss is also reported; both return null
		/// when not found.
		/// </summary>
		public RapTable tableByName(string name) {
			RapTable table = DorsatecUtils.findTable(name, tables);
			if(table == null) {
				parent.reportError("Can't find table " + name, "");
			}
			return table;
		}
		
		public RapTable findTableByName(string name) {
			return DorsatecUtils.findTable(name, tables);
		}
		
		/// <summary>
		/// Matches the tableName field, not the name that findTable uses; returns the first match
		/// or null.
		/// </summary>
		public RapTable findTableByTableName(string tableName) {
			for(int i = 0; i < tables.Count; i++) {
				if(tables[i].tableName.Equals(tableName)) {
					return tables[i];
				}
			}
			return null;
		}
		
		/// <summary>
		/// A missing printer is reported and null is returned, so callers must handle null.
		/// </summary>
		public Print findPrint(string name) {
			for(int i = 0; i < prints.Count; i++) {
				if(prints[i].name.Equals(name)) {
					return prints[i];
				}
			}
			parent.reportError("Can't find print " + name, "");
			return null;
		}
		
		/// <summary>
		/// A null screen sends the notification to every action; otherwise only actions on that
		/// screen receive it. The types used in this class are 0 after init, 8 from changeScreen
		/// and 11 from goToAction.
		/// </summary>
		public void notify(int type, string parameters, ActionScreen screen) {
			if(screen == null) {
				for(int i = 0; i < actions.Count; i++) {
					actions[i].notify(type, parameters);
				}
			} else {
				for(int i = 0; i < actions.Count; i++) {
					if(actions[i].getScreen() == screen) {
						actions[i].notify(type, parameters);
					}
				}
			}
		}

		// expressions
		public object CalcExpression(string expression) {
			// Each call parses the expression again, and variable names in it are resolved through
			// expr_OnGetVariable.
			RPNExpression.RPNExpr expr = new RPNExpression.RPNExpr(expression);
			expr.Environment = parent.environment;
			expr.appPanel = this;
			expr.OnGetVariable += new RPNExpression.OnGetVariableHandler(expr_OnGetVariable);
			expr.Prepare();
			return expr.GetValue();
		}
		
		/// <summary>
		/// Resolves expression variables with the same rules as getActionValueEx, but an unknown
		/// name becomes null instead of being reported.
		/// </summary>
		object expr_OnGetVariable(string varName)
		{
			try {
				return getActionValueEx(varName);
			} catch(Exception) {
				return null;
			}
		}
	}
}
