using System;

namespace Logging
{
    /// <summary>
    /// This class represents status information with properties to store the hint and the content.
    /// </summary>
    public class StatusInformation
    {
        /// <summary>
        /// Each member has an explicit number, so reordering or inserting members does not change
        /// the values of existing ones.
        /// </summary>
        public enum StatusInformationType
        {
            Info = 0,
            Processing = 1,
            Alert = 2
        }

        /// <summary>
        /// Initialize an instance.
        /// </summary>
        /// <param name="type"></param>
        public StatusInformation(StatusInformationType type)
        {
            // Hint, content and error all start as null, so readers must allow for missing text.
            Init(type, null, null, null);
        }

        /// <summary>
        /// Initialize an instance.
        /// </summary>
        /// <param name="type"></param>
        public StatusInformation(StatusInformationType type, string hint)
        {
            Init(type, hint, null, null);
        }
        /// <summary>
        /// Initialize an instance.
        /// </summary>
        /// <param name="type"></param>
        public StatusInformation(StatusInformationType type, string hint, string content)
        {
            Init(type, hint, content, null);
        }
        /// <summary>
        /// Initialize an instance.
        /// </summary>
        /// <param name="type"></param>
        public StatusInformation(StatusInformationType type, string hint, string content, string error)
        {
            Init(type, hint, content, error);
        }

        /// <summary>
        /// Every constructor goes through here, and any argument a constructor does not take is
        /// stored as null. Setters stay public, so fields can still change after construction.
        /// </summary>
        protected void Init(StatusInformationType type, string hint, string content, string error)
        {
            Type = type;
            Hint = hint;
            Content = content;
            Error = error;
        }
        /// <summary>
        /// Gets and sets the status information type.
        /// </summary>
        public StatusInformationType Type { get; set; }
        /// <summary>
        /// Gets and sets the hint.
        /// </summary>
        public string Hint { get; set; }
        /// <summary>
        /// Gets and sets the content.
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// Gets and sets the error.
        /// </summary>
        public string Error { get; set; }
    }
}
