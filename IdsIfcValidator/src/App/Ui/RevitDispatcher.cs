/*
 * Queues actions from other code and runs them later in Revit's API context through one external
 * event. Enqueue adds an action under a lock and raises the event. Revit then calls Execute, which
 * drains the queue, logging and reporting any failing action in a dialog while still running the
 * rest. Create wires the event to the dispatcher.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using App.Text;

namespace App.Ui
{
    internal sealed class RevitDispatcher : IExternalEventHandler
    {
        private readonly Queue<Action<UIApplication>> queue = new Queue<Action<UIApplication>>();
        private readonly object gate = new object();
        private ExternalEvent ev;

        public ExternalEvent GetExternalEvent()
        {
            return ev;
        }

        private void SetExternalEvent(ExternalEvent value)
        {
            ev = value;
        }

        public static RevitDispatcher Create()
        {
            RevitDispatcher dispatcher = new RevitDispatcher();
            // ExternalEvent.Create needs the handler instance, so the dispatcher must exist before
            // its event is set.
            dispatcher.SetExternalEvent(ExternalEvent.Create(dispatcher));
            return dispatcher;
        }

        public void Enqueue(Action<UIApplication> action)
        {
            if (action == null) return;
            lock (gate) { queue.Enqueue(action); }
            GetExternalEvent()?.Raise();
        }

        public void Execute(UIApplication app)
        {
            while (true)
            {
                Action<UIApplication> next;
                lock (gate)
                {
                    if (queue.Count == 0) break;
                    next = queue.Dequeue();
                }
                // Runs outside the lock, so an action may enqueue more work, which this same loop
                // then drains.
                try { next(app); }
                catch (Exception ex)
                {
                    ApartmentValidation.Logger.AppendException(StringTable.StringEntry293(), ex);
                    TaskDialog.Show(StringTable.StringEntry283(), StringTable.StringEntry294() + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + StringTable.StringEntry292() + ApartmentValidation.Logger.GetLogPath());
                }
            }
        }

        public string GetName() => StringTable.StringEntry283();
    }
}
