/*
 * Plain record that Attention deserializes from JSON and searches by Code to name and describe
 * received attention events.
 */
namespace RalneRia {
    public class AttItem
    {
        public string Source;
        public string Label;
        public int Severity;
        public string Class;
        public int Notification;
        public int Code;
        public string Name;
        public string Description;
        public string Description2;
    }
}
