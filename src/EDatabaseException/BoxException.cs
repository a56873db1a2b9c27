using System;

namespace lanlaNix.E
{
    public class BoxException : Exception
    {
        internal BoxException(string msg)
            : base(msg)
        {
        }

        internal BoxException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }

    public sealed class DatabaseShutdownException : BoxException
    {
        internal DatabaseShutdownException(string msg)
            : base(msg)
        {
        }
    }

    public sealed class ToDoException : BoxException
    {
        internal ToDoException(string msg)
            : base(msg)
        {
        }
    }

    public sealed class UnexpectedException : BoxException
    {
        internal UnexpectedException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }
}
