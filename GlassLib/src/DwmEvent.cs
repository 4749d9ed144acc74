/*
 * Names the three DWM happenings that FormEvents raises. DwmEventArgs carries the one raised, and
 * FormEvents.Raise sends it with the form as sender.
 */
using System;

namespace GlassLib
{
    /// <summary>
    /// What a DwmEventArgs reports.
    /// </summary>
    public enum DwmEvent
    {
        CompositionChanged,
        NonClientRenderingChanged,
        /// <summary>
        /// Raised by the FormGlass.Margins setter rather than by a window message.
        /// </summary>
        MarginsChanged
    }

    public delegate void DwmEventHandler(Object sender, DwmEventArgs e);

    public class DwmEventArgs : EventArgs
    {
        private readonly DwmEvent m_event;

        public DwmEventArgs(DwmEvent dwmEvent)
        {
            m_event = dwmEvent;
        }

        public DwmEvent Event
        {
            get { return m_event; }
        }
    }
}
