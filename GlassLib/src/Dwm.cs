using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using GlassLib.Internal;

namespace GlassLib
{
    /// <summary>
    /// The Desktop Window Manager as seen from one form: Dwm.Glass[form] is its glass frame and
    /// Dwm.Events[form] its DWM events. Each form gets one of each, dropped when it is disposed.
    /// </summary>
    public static class Dwm
    {
        public static readonly FormTable<FormGlass> Glass = new FormTable<FormGlass>(form => new FormGlass(form));
        public static readonly FormTable<FormEvents> Events = new FormTable<FormEvents>(form => new FormEvents(form));

        /// <summary>
        /// One object per form, made on first use.
        /// </summary>
        public sealed class FormTable<T>
        {
            private readonly Dictionary<Form, T> m_items = new Dictionary<Form, T>();
            private readonly Func<Form, T> m_create;

            internal FormTable(Func<Form, T> create)
            {
                m_create = create;
            }

            public T this[Form form]
            {
                get
                {
                    lock (m_items)
                    {
                        T item;
                        if (!m_items.TryGetValue(form, out item))
                        {
                            item = m_create(form);
                            m_items.Add(form, item);
                            form.Disposed += (sender, e) => { lock (m_items) m_items.Remove(form); };
                        }
                        return item;
                    }
                }
            }
        }

        /// <summary>
        /// The glass frame of one form.
        /// </summary>
        public sealed class FormGlass
        {
            private readonly Form m_form;
            private DwmMargins m_margins = DwmMargins.None;

            internal FormGlass(Form form)
            {
                m_form = form;
            }

            /// <summary>
            /// Whether desktop composition is on.
            /// </summary>
            public Boolean Enabled
            {
                get
                {
                    Boolean enabled;
                    NativeMethods.DwmIsCompositionEnabled(out enabled);
                    return enabled;
                }
            }

            /// <summary>
            /// The margins last extended into the client area; setting them raises MarginsChanged.
            /// </summary>
            public DwmMargins Margins
            {
                get { return m_margins; }
                set
                {
                    m_margins = value;
                    NativeMethods.DwmExtendFrameIntoClientArea(m_form.Handle, ref value);
                    Events[m_form].Raise(DwmEvent.MarginsChanged);
                }
            }

            /// <summary>
            /// While true, a press on the glass drags the window (see FormEvents.WndProc).
            /// </summary>
            public Boolean DragExtendedArea { get; set; }

            /// <summary>
            /// Whether a client point lies on the glass: inside a margin, or anywhere for a whole
            /// glass window.
            /// </summary>
            internal Boolean IsOnGlass(Point client)
            {
                if (m_margins.IsEntireWindow)
                    return true;
                Size size = m_form.ClientSize;
                return client.X < m_margins.LeftWidth || client.X >= size.Width - m_margins.RightWidth
                    || client.Y < m_margins.TopHeight || client.Y >= size.Height - m_margins.BottomHeight;
            }
        }

        /// <summary>
        /// The DWM events of one form, read from its window messages once AddHandlers has run.
        /// </summary>
        public sealed class FormEvents : NativeWindow
        {
            private const Int32 WM_NCHITTEST = 0x0084;
            private const Int32 WM_DWMCOMPOSITIONCHANGED = 0x031E;
            private const Int32 WM_DWMNCRENDERINGCHANGED = 0x031F;
            private const Int32 HTCAPTION = 2;

            private readonly Form m_form;
            private Boolean m_fHooked;

            public event DwmEventHandler MarginsChanged;
            public event DwmEventHandler CompositionChanged;
            public event DwmEventHandler NonClientRenderingChanged;

            internal FormEvents(Form form)
            {
                m_form = form;
            }

            /// <summary>
            /// Hooks the form's window messages, now or once its handle is made.
            /// </summary>
            public void AddHandlers()
            {
                if (m_fHooked)
                    return;
                m_fHooked = true;
                if (m_form.IsHandleCreated)
                    AssignHandle(m_form.Handle);
                m_form.HandleCreated += (sender, e) => AssignHandle(m_form.Handle);
                m_form.HandleDestroyed += (sender, e) => ReleaseHandle();
            }

            internal void Raise(DwmEvent dwmEvent)
            {
                DwmEventHandler handler = dwmEvent == DwmEvent.MarginsChanged ? MarginsChanged
                    : dwmEvent == DwmEvent.CompositionChanged ? CompositionChanged
                    : NonClientRenderingChanged;
                if (handler != null)
                    handler(m_form, new DwmEventArgs(dwmEvent));
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg == WM_DWMCOMPOSITIONCHANGED)
                    Raise(DwmEvent.CompositionChanged);
                else if (m.Msg == WM_DWMNCRENDERINGCHANGED)
                    Raise(DwmEvent.NonClientRenderingChanged);
                else if (m.Msg == WM_NCHITTEST && Glass[m_form].DragExtendedArea)
                {
                    // lParam holds the screen point as two signed 16-bit values. Inside the
                    // client area, where the answer would be HTCLIENT, the glass answers
                    // HTCAPTION so that a press there drags the window.
                    Int32 lParam = unchecked((Int32)m.LParam.ToInt64());
                    Point client = m_form.PointToClient(new Point((Int16)(lParam & 0xFFFF), (Int16)(lParam >> 16)));
                    if (m_form.ClientRectangle.Contains(client) && Glass[m_form].IsOnGlass(client))
                        m.Result = new IntPtr(HTCAPTION);
                }
            }
        }
    }
}
