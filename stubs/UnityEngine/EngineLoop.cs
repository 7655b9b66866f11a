// Stand-in for the Unity engine (UnityEngine): the host's side of the player loop, the input queue and the text screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private struct GuiAction
        {
            public bool IsClick;
            public string Text;
            public int Number;
        }

        private static readonly Queue<GuiAction> s_guiQueue = new Queue<GuiAction>();
        private static readonly string[] s_updates = { "FixedUpdate", "Update", "LateUpdate" };

        // Simulated seconds per frame (not touched by Reset).
        public static float FrameSeconds { get; set; } = 1f / 30f;

        // The text built by the last Repaint pass.
        public static string Screen { get; private set; } = "";

        // True when the last queued click or typing found no control.
        public static bool LastInputMissed { get; private set; }

        // Destroys every object (OnDestroy runs) and resets time, input, cursor, GUI state and the random seed.
        public static void Reset()
        {
            Object.DestroyAll();
            Time.Reset();
            Input.Reset();
            Cursor.Reset();
            GUI.Reset();
            GuiPass.Reset();
            lock (s_guiQueue)
            {
                s_guiQueue.Clear();
            }
            Screen = "";
            LastInputMissed = false;
            Random.InitState(0);
        }

        // Down on the next frame, up the frame after.
        public static void PressKey(KeyCode key) => Input.Queue(key, true, true);

        // KeyCode.Mouse0..Mouse6 drive mouse buttons 0..6.
        public static void HoldKey(KeyCode key) => Input.Queue(key, true, false);

        public static void ReleaseKey(KeyCode key) => Input.Queue(key, false, false);

        // Moves the mouse on the next frame; the pointer leaves the last clicked control.
        public static void MoveMouse(float x, float y)
        {
            Input.Queue(KeyCode.None, false, false, new Vector3(x, y, 0f));
            GuiPass.HoverText = null;
        }

        // Clicks the occurrence-th button, toggle or toolbar/grid entry showing text (tags stripped, trimmed).
        public static void Click(string text, int occurrence = 1)
            => Enqueue(new GuiAction { IsClick = true, Text = (text ?? "").Trim(), Number = occurrence });

        // Sets text field number field (from 1, drawing order) to text.
        public static void Type(int field, string text) => Enqueue(new GuiAction { Text = text ?? "", Number = field });

        // The queueing calls above may come from another thread; everything else belongs to the frame thread.
        private static void Enqueue(GuiAction action)
        {
            lock (s_guiQueue)
            {
                s_guiQueue.Enqueue(action);
            }
        }

        private static bool TryDequeue(out GuiAction action)
        {
            lock (s_guiQueue)
            {
                action = s_guiQueue.Count > 0 ? s_guiQueue.Dequeue() : default;
                return action.Text != null;
            }
        }

        public static void RunFrame()
        {
            Object.Compact();
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            MonoBehaviour[] all = MonoBehaviour.s_behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (b.IsRunning && !b.m_started)
                {
                    b.m_started = true;
                    b.SendLogged("Start");
                }
            }
            foreach (string message in s_updates)
            {
                foreach (MonoBehaviour b in all)
                {
                    if (b.IsRunning && b.m_started)
                    {
                        b.SendLogged(message);
                    }
                }
            }
            RunGui(all);
        }

        private static void RunGui(MonoBehaviour[] all)
        {
            var gui = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in all)
            {
                if (MonoBehaviour.FindMessage(b.GetType(), "OnGUI") != null)
                {
                    gui.Add(b);
                }
            }
            Pass(gui, EventType.Layout);
            // The stand-in's mouse wheel: a press of PageDown is one step down, PageUp one step up.
            int wheel = (Input.GetKeyDown(KeyCode.PageDown) ? 1 : 0) - (Input.GetKeyDown(KeyCode.PageUp) ? 1 : 0);
            if (wheel != 0)
            {
                Event.current.delta = new Vector2(0f, wheel);
                Pass(gui, EventType.ScrollWheel);
                Pass(gui, EventType.Layout);
            }
            if (TryDequeue(out GuiAction a))
            {
                GuiPass.Matched = false;
                if (a.IsClick)
                {
                    GuiPass.ClickText = a.Text;
                    GuiPass.ClickOccurrence = a.Number;
                }
                else
                {
                    GuiPass.TypeField = a.Number;
                    GuiPass.TypeText = a.Text;
                }
                Pass(gui, a.IsClick ? EventType.MouseDown : EventType.KeyDown);
                GuiPass.ClickText = null;
                GuiPass.TypeField = 0;
                LastInputMissed = !GuiPass.Matched;
                if (LastInputMissed)
                {
                    Console.Error.WriteLine(a.IsClick ? "input: no control shows '" + a.Text + "'" : "input: no text field " + a.Number);
                }
                else if (a.IsClick)
                {
                    GuiPass.HoverText = a.Text;
                    GuiPass.HoverOccurrence = a.Number;
                }
                Pass(gui, EventType.Layout);
            }
            Screen = Pass(gui, EventType.Repaint);
            Event.current.type = EventType.Layout;
        }

        private static string Pass(List<MonoBehaviour> gui, EventType type)
        {
            GuiPass.Begin(type);
            foreach (MonoBehaviour b in gui)
            {
                if (b.IsRunning)
                {
                    b.SendLogged("OnGUI");
                    GuiPass.EndBehaviour();
                }
            }
            return GuiPass.End();
        }
    }
}
