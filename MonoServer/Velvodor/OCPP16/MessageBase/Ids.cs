using System;

namespace Velvodor.OCPP16.MessageBase
{
    /// <summary>
    /// An id tag (IdToken of OCPP 1.6, at most 20 characters).
    /// </summary>
    public struct IdToken : IEquatable<IdToken>
    {
        /// <summary>
        /// The length is checked after trimming. For example, a 22-character text with one space at
        /// each end is accepted as 20 characters.
        /// </summary>
        public const int MaxLength = 20;

        private readonly string _value;

        private IdToken(string value)
        {
            _value = value;
        }

        /// <summary>
        /// This is true both for default(IdToken), which holds null, and for a token made from "".
        /// </summary>
        public bool IsNullOrEmpty { get { return string.IsNullOrEmpty(_value); } }

        public static IdToken Parse(string text)
        {
            if (TryParse(text, out IdToken token))
                return token;
            // The exception is thrown for null, blank or over-long text.
            throw new ArgumentException("Invalid id tag '" + text + "'");
        }

        public static bool TryParse(string text, out IdToken token)
        {
            text = text?.Trim();
            // The token is set even when the result is false and then holds the trimmed text.
            // Callers must check the return value before using it.
            token = new IdToken(text);
            return !string.IsNullOrEmpty(text) && text.Length <= MaxLength;
        }

        /// <summary>
        /// A default token prints as "", so it equals a token made from "".
        /// </summary>
        public override string ToString() { return _value ?? string.Empty; }
        /// <summary>
        /// The comparison is ordinal and case-sensitive.
        /// </summary>
        public bool Equals(IdToken other) { return ToString() == other.ToString(); }
        public override bool Equals(object obj) { return obj is IdToken other && Equals(other); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public static bool operator ==(IdToken a, IdToken b) { return a.Equals(b); }
        public static bool operator !=(IdToken a, IdToken b) { return !a.Equals(b); }
    }

    /// <summary>
    /// A connector number; 0 addresses the whole charge point.
    /// </summary>
    public struct Connector_Id : IEquatable<Connector_Id>
    {
        /// <summary>
        /// Unlike Parse, the constructor accepts negative numbers.
        /// </summary>
        public Connector_Id(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public static Connector_Id Parse(int value)
        {
            // Zero is accepted, because it addresses the whole charge point.
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "Invalid connector id " + value);
            return new Connector_Id(value);
        }

        public override string ToString() { return Value.ToString(); }
        public bool Equals(Connector_Id other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is Connector_Id other && Equals(other); }
        public override int GetHashCode() { return Value; }
        public static bool operator ==(Connector_Id a, Connector_Id b) { return a.Equals(b); }
        public static bool operator !=(Connector_Id a, Connector_Id b) { return !a.Equals(b); }
    }

    /// <summary>
    /// A transaction id given by the central system; 0 means none yet.
    /// </summary>
    public struct Transaction_Id : IEquatable<Transaction_Id>
    {
        public Transaction_Id(ulong value)
        {
            Value = value;
        }

        public ulong Value { get; }

        /// <summary>
        /// default(Transaction_Id) is 0 and so counts as empty.
        /// </summary>
        public bool IsNullOrEmpty { get { return Value == 0; } }

        public override string ToString() { return Value.ToString(); }
        public bool Equals(Transaction_Id other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is Transaction_Id other && Equals(other); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static bool operator ==(Transaction_Id a, Transaction_Id b) { return a.Equals(b); }
        public static bool operator !=(Transaction_Id a, Transaction_Id b) { return !a.Equals(b); }
    }
}
