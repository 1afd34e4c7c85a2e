/*
 * Exception for validation failures that carries an installer text id and a fatal flag along with
 * the message. The shorter constructors chain into the three-argument one, which gets the message
 * from the text id through CreateMessage and defaults to fatal. Serialization writes both extra
 * properties, and the protected constructor reads them back.
 */
using System;
using System.Runtime.Serialization;
using EvneLio.ManagedCustomActions.Suite;

namespace EvneLio.ManagedCustomActions.SuiteExtension
{
    [Serializable]
    public class ValidationException : Exception
    {
        private const string DefaultMessage = "Validation error!";

        /// <summary>
        /// Fatal error.
        /// </summary>
        public ValidationException() : this(InstallerTextId.None, DefaultMessage, true)
        {
        }

        /// <summary>
        /// Fatal error.
        /// </summary>
        public ValidationException(InstallerTextId messageResourceId) : this(messageResourceId, CreateMessage(messageResourceId), true)
        {
        }

        /// <summary>
        /// <see cref="IsFatal"/> will default to true if not specified.
        /// </summary>
        public ValidationException(InstallerTextId messageResourceId, bool isFatal) : this(messageResourceId, CreateMessage(messageResourceId), isFatal)
        {
        }

        /// <summary>
        /// Initialised to true, but each constructor shown sets it explicitly, either from an
        /// argument or from serialized data.
        /// </summary>
        public bool IsFatal { get; } = true;

        public ValidationException(InstallerTextId messageResourceId, string message, bool isFatal) : base(message)
        {
            MessageResourceId = messageResourceId;
            IsFatal = isFatal;
        }

        public ValidationException(InstallerTextId messageResourceId, string message, bool isFatal, Exception inner) : base(message, inner)
        {
            MessageResourceId = messageResourceId;
            IsFatal = isFatal;
        }

        protected ValidationException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
            IsFatal = info.GetBoolean(nameof(IsFatal));
            MessageResourceId = (InstallerTextId)info.GetValue(nameof(MessageResourceId), typeof(InstallerTextId));
        }

        public InstallerTextId MessageResourceId { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            // The keys are the property names, matching what the protected constructor reads; both
            // sides must use the same keys or deserialization fails to find the values.
            info.AddValue(nameof(IsFatal), IsFatal);
            info.AddValue(nameof(MessageResourceId), MessageResourceId);

            base.GetObjectData(info, context);
        }

        private static string CreateMessage(InstallerTextId messageResourceId)
        {
            // None yields the default message. Any other id is formatted with "F", which gives the
            // member name, or a comma-separated list of names for a combined flag value.
            return messageResourceId == InstallerTextId.None
                ? DefaultMessage
                : messageResourceId.ToString("F");
        }
    }
}
