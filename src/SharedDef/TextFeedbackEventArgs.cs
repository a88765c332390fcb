namespace ValvoVia.Terminal
{
    public class TextFeedbackEventArgs : System.EventArgs
    {
        public string TextFeedback { get; private set; }

        /// <summary>Constructor.
        /// </summary>
        /// <param name="StrTextFeedback">Text to feedback.</param>
        public TextFeedbackEventArgs(string StrTextFeedback) { TextFeedback = StrTextFeedback; }

        /// <summary>Call event handler function with necessary handling included.
        /// </summary>
        /// <param name="EventHandlerFunc">Event handler function to be called.</param>
        /// <param name="ObjSender">Sender instance.</param>
        /// <param name="StrTextFeedback">Text to feedback.</param>
        public static void SafeEventHandlerCall(System.EventHandler<TextFeedbackEventArgs> EventHandlerFunc, object ObjSender, string StrTextFeedback)
        {
            if (EventHandlerFunc != null) EventHandlerFunc.Invoke(ObjSender, new TextFeedbackEventArgs(StrTextFeedback));
        }
    }
}
