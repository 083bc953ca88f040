/*
 * Paints a double-buffered panel with a parchment background and, only when Title is non-empty, a
 * 30-pixel title band; Top0 gives 38 with a title, else 8.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RallaLio
{
    /// <summary>Parchment panel with an optional title band.</summary>
    public class Card : Panel
    {
        public string Title;
        /// <summary>
        /// ResizeRedraw repaints the whole panel on resize, so the background and band are redrawn
        /// at the new size.
        /// </summary>
        public Card(string title) { Title = title; DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true); }
        public int Top0 { get { return String.IsNullOrEmpty(Title) ? 8 : 38; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Theme.Hq(g);
            Rectangle R = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.Parchment(g, R, 6);
            if (!String.IsNullOrEmpty(Title)) Theme.BoxHead(g, new Rectangle(1, 1, Width - 2, 30), Title);
        }
    }
}
