using System.Drawing;
using System.Windows.Forms;

namespace NorvaDor {
    public class Shrink {
        /// <summary>
        /// Factor for do_it; at 1.0 each Top and Height keeps its value after the int cast.
        /// </summary>
        public const double shrinkrate = 1.0;
        public static void do_it(Form F) {
            do_it_recursive(F.Controls);
        }

        /// <summary>
        /// Walks depth-first, scaling each control before descending into its children, so every
        /// nested control is reached.
        /// </summary>
        private static void do_it_recursive(Control.ControlCollection cs) {
            foreach (Control c in cs) {
                do_one(c);
                if (c.HasChildren){
                    do_it_recursive(c.Controls);
                }                
            }
        }

        private static void do_one(Control c) {
            c.Top = (int)(c.Top * shrinkrate);
            c.Height = (int)(c.Height * shrinkrate);
        }

        public static void LOOX(Form F, double Vshrink, double Hshrink) {
            // A factor of 0 is read as 1.0, meaning no change on that axis.
            double v = Vshrink == 0 ? 1.0 : Vshrink;
            double h = Hshrink == 0 ? 1.0 : Hshrink;

            if (v == 1.0 && h == 1.0){ 
                return;
            }
            
            // Scales top-level controls and their children, plus the children of any TabPage;
            // controls nested deeper than that are not visited.
            foreach (Control c in F.Controls) {
                if (c.Controls.Count > 0) {
                    foreach (Control d in c.Controls) {
                        if (d.GetType().Name == "TabPage"){
                            foreach (Control d2 in d.Controls) {
                                LOOX(d2, v, h);
                            }
                        }
                        LOOX(d, v, h);                        
                    }
                }
                LOOX(c, v, h);
            }

            // Example: Height 600 with v 0.8 gives 480, then 470 for the form named main.
            F.Height = (int)(F.Height * v) - (F.Name == "main" ? 10 : 0);
            F.Width = (int)(F.Width * h);
        }
        
        private static void LOOX(Control c, double v, double h) {
            if(v != 1.0){
                // The int cast truncates: Top 101 with v 0.5 becomes 50.
                c.Top = (int)(c.Top * v);
                c.Height = (int)(c.Height * v);
            }
            if (h != 1.0) {
                c.Left = (int)(c.Left * h);
                c.Width = (int)(c.Width * h);
                if (h < .7) {
                    if (c.Name == "Backpanel" || c.Name == "videoPanel") {
                        c.Left += 1;
                    }
                }
                // Fonts follow only the horizontal factor, and types are matched by exact name, so
                // subclasses of these controls keep their font.
                if (c.GetType().Name == "Label" || c.GetType().Name == "GroupBox" || c.GetType().Name == "NumericUpDown" || c.GetType().Name == "Button" || c.GetType().Name == "TextBox"){
                    c.Font = new Font(c.Font.FontFamily, c.Font.Size * (float)h, c.Font.Style);
                }
            }
        }
    }
}
