/*
 * Contracts shared by the flow steps. Action is what the panel drives, while Trigger,
 * ScanInterface and IControlBackground cover activation, scanned input and transparent painting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Dorsatec
{
    public interface Trigger
    {
        String getName();
        int activate(ActionSynce sub);
        void deactivate();
        void notify(int type);
    }

    /// <summary>
    /// In the shown implementations, execute returns an ActionFlow code and validate returns an
    /// empty string when input is acceptable.
    /// </summary>
    public interface Action
    {
        int execute();
        string getName();
        string getValue(string name);
        ActionScreen getScreen();
        void setValue(string name, string value);
        bool isMultiSearch();
        MemoryDataset getDataset();
        void notify(int type, string parameters);
        string validate();
        void addCallStack(JObject stackItem);
    }

    public interface ScanInterface
    {
        void onScanned(String barcode);
    }

    public interface IControlBackground
    {
        Boolean PaintTransparentBackground(PaintEventArgs e, Point location);

    }
}
