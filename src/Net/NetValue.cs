/*
 * Base for protocol values held either as raw source text or as decoded fields, converting between
 * the two on demand. Subclasses supply OnDecode and OnEncode. Decode parses cached text once and
 * clears it, while Encode serializes the fields and caches the result. ToString and IsMatch work
 * from the text form.
 */
using System;

namespace Platform.Net
{
    public abstract class NetValue
    {
        public const string NoValue = "\0";
        private string _Source;

        /// <summary>
        /// Only ASCII letters and digits pass as token characters, besides the punctuation in
        /// NetStringReader.TOKEN. A null source throws.
        /// </summary>
        public static bool IsToken(string source)
        {
            for (int index = 0; index < source.Length; ++index)
            {
                char c = source[index];
                if ((Char.IsAsciiLetterOrDigit(c) == false) && (Array.IndexOf(NetStringReader.TOKEN, c) < 0))
                {
                    return false;
                }
            }
            return true;
        }

        protected NetValue()
        {
            // Initialize is virtual and called here, so a subclass override runs before that
            // subclass's constructor body.
            this.Initialize();
        }

        protected NetValue(string source)
        {
            if (source == null)
            {
                this.Initialize();
            }
            else
            {
                _Source = source;
            }
        }

        /// <summary>
        /// OnDecode likewise runs before the subclass constructor body has run.
        /// </summary>
        protected NetValue(NetStringReader parser)
        {
            this.OnDecode(parser);
        }

        protected virtual void Initialize()
        {
        }

        protected string Source
        {
            get
            {
                return _Source;
            }
            set
            {
                _Source = value;
            }
        }

        protected virtual void OnDecode(NetStringReader reader)
        {
        }

        protected virtual void OnEncode(NetStringWriter writer)
        {
        }

        protected void Decode()
        {
            if (_Source == null)
            {
                return;
            }
            OnDecode(new NetStringReader(_Source));
            // Clearing the text marks the decoded fields as current, so the next Encode rebuilds
            // the text from them.
            _Source = null;
        }

        public virtual string Encode()
        {
            if (_Source == null)
            {
                var writer = new NetStringWriter();
                OnEncode(writer);
                // Once cached, later field changes are not reflected until Source is set to null
                // again.
                _Source = writer.ToString();
            }
            return _Source;
        }

        public override string ToString()
        {
            if (_Source != null)
            {
                return _Source;
            }
            // Unlike Encode, this does not cache the encoded text, so calling it leaves the
            // value's state unchanged.
            var writer = new NetStringWriter();
            OnEncode(writer);
            return writer.ToString();
        }

        public virtual bool IsMatch(NetValue value)
        {
            // Values of different subclasses never match even with equal text, and a null argument
            // throws.
            if (value.GetType() != this.GetType())
            {
                return false;
            }
            return (this.ToString() == value.ToString());
        }
    }
}
