/*
 * Collects the window's checkboxes named cb_line_1, cb_line_2 and so on into cb_line_enable,
 * stopping at the first missing number, so list index i is plot line i. Each checkbox click raises
 * EvnetLineIsClick with that checkbox.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SharkLogTools10
{
    public partial class w_select : Window
    {
        public delegate void Evnet_LineIsClick(CheckBox cb);
        public event Evnet_LineIsClick EvnetLineIsClick;
        public List<CheckBox> cb_line_enable;
        public w_select()
        {
            InitializeComponent();
            cb_line_enable = new List<CheckBox>();

            int i = 1;
            for (; ; )
            {
                // A gap in the numbering ends the scan, so checkboxes after the gap are never
                // collected.
                CheckBox c = (CheckBox)this.FindName("cb_line_" + i.ToString());
                if (c != null)
                {
                    cb_line_enable.Add(c);
                    c.Click += Cb_line_Click;
                }
                else
                {
                    break;
                }
                i++;
            }
            Console.WriteLine("线条数量:" + cb_line_enable.Count.ToString());
        }

        private void Cb_line_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber the click is ignored.
            if (EvnetLineIsClick != null) EvnetLineIsClick((CheckBox)sender);
        }
    }
}
