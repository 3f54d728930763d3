// Stand-in for the maker's I18N: the user-interface text translator,
// written here from what QCImage calls; not the maker's code.
// A table is read from config\translations.xml beside the program, <text from="..." to="..."/> entries, when one is there.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace I18N
{
    public class Localizer
    {
        private readonly Dictionary<string, string> table = new Dictionary<string, string>();

        public Localizer()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(Application.StartupPath + "\\config\\translations.xml");
                foreach (XmlNode node in doc.GetElementsByTagName("text"))
                    table[node.Attributes["from"].Value] = node.Attributes["to"].Value;
            }
            catch { }
        }

        public string Format(string text)
        {
            string translation;
            if (text != null && table.TryGetValue(text, out translation))
                return translation;
            return text;
        }

        public void Translate(Component component)
        {
            Control control = component as Control;
            if (control != null)
            {
                control.Text = Format(control.Text);
                foreach (Control child in control.Controls)
                    Translate(child);
                if (control.ContextMenuStrip != null)
                    Translate(control.ContextMenuStrip);
            }
            ToolStrip strip = component as ToolStrip;
            if (strip != null)
                Translate(strip.Items);
        }

        private void Translate(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.Text = Format(item.Text);
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null)
                    Translate(dropDown.DropDownItems);
            }
        }
    }
}
