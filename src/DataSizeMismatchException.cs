using System;
using System.Runtime.Serialization;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Exception thrown when an expected data size does not match the actual data size.
    /// </summary>
    [Serializable]
    public class DataSizeMismatchException : Exception
    {
        /// <summary>
        /// The expected size.
        /// </summary>
        /// <value>The expected size.</value>
        public int ExpectedSize { get; private set; }

        /// <summary>
        /// The actual size.
        /// </summary>
        /// <value>The actual size.</value>
        public int ActualSize { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataSizeMismatchException"/> class.
        /// </summary>
        public DataSizeMismatchException() : base() { }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataSizeMismatchException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public DataSizeMismatchException(string message) : base(message) { }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataSizeMismatchException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public DataSizeMismatchException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataSizeMismatchException"/> class.
        /// </summary>
        /// <param name="expectedSize">The expected size.</param>
        /// <param name="actualSize">The actual size.</param>
        public DataSizeMismatchException(int expectedSize, int actualSize) : this(string.Format("Data Size Mismatch. Expected: {0}, Actual {1}", expectedSize, actualSize)) { ExpectedSize = expectedSize; ActualSize = actualSize; }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataSizeMismatchException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="expectedSize">The expected size.</param>
        /// <param name="actualSize">The actual size.</param>
        public DataSizeMismatchException(string message, int expectedSize, int actualSize) : this(string.Format("{0}. Expected: {1}, Actual {2}", message, expectedSize, actualSize)) { ExpectedSize = expectedSize; ActualSize = actualSize; }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataSizeMismatchException"/> class.
        /// </summary>
        /// <param name="expectedSize">The expected size.</param>
        /// <param name="actualSize">The actual size.</param>
        /// <param name="inner">The inner.</param>
        public DataSizeMismatchException(int expectedSize, int actualSize, Exception inner) : this(string.Format("Data Size Mismatch. Expected: {0}, Actual {1}", expectedSize, actualSize), inner) { ExpectedSize = expectedSize; ActualSize = actualSize; }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataSizeMismatchException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="expectedSize">The expected size.</param>
        /// <param name="actualSize">The actual size.</param>
        /// <param name="inner">The inner.</param>
        public DataSizeMismatchException(string message, int expectedSize, int actualSize, Exception inner) : this(string.Format("{0}. Expected: {1}, Actual {2}", message, expectedSize, actualSize), inner) { ExpectedSize = expectedSize; ActualSize = actualSize; }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataSizeMismatchException"/> class.
        /// </summary>
        /// <param name="info"><see cref="System.Runtime.Serialization.SerializationInfo"/></param>
        /// <param name="context"><see cref="System.Runtime.Serialization.StreamingContext"/></param>
        protected DataSizeMismatchException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
