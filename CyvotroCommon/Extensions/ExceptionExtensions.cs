using System;

namespace Cyvotro.Common.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Follows InnerException to the last one; with <paramref name="unwrapAggregate"/> an
        /// <see cref="AggregateException"/> is first flattened to its first inner exception.
        /// </summary>
        public static Exception GetInnerMostException(this Exception exception, bool unwrapAggregate)
        {
            while (true)
            {
                if (unwrapAggregate && exception is AggregateException aggregate)
                {
                    var flat = aggregate.Flatten();
                    if (flat.InnerExceptions.Count > 0)
                    {
                        exception = flat.InnerExceptions[0];
                        continue;
                    }
                }
                if (exception?.InnerException == null)
                {
                    return exception;
                }
                exception = exception.InnerException;
            }
        }
    }
}
