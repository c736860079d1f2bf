/*
 * String, sequence and stream helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace drarenix.Tools;

public static class Extensions
{
    public static int Counts(this string source, char s) => source.Count(c => c == s);

    /// <summary>
    /// Replaces each character that appears anywhere in toBeReplaced, not the substring:
    /// "a-b_c".ReplaceAll("-_", " ") gives "a b c".
    /// </summary>
    public static string ReplaceAll(this string original, string toBeReplaced, string newValue)
    {
        if(string.IsNullOrEmpty(original) || string.IsNullOrEmpty(toBeReplaced))
        {
            return original;
        }

        newValue ??= string.Empty;
        StringBuilder result = new();
        foreach(char c in original)
        {
            _ = result.Append(toBeReplaced.IndexOf(c) < 0 ? c.ToString() : newValue);
        }

        return result.ToString();
    }

    /// <summary>
    /// Skips elements whose MoveNext throws exactly exceptionType; derived types and other
    /// exceptions are rethrown.
    /// </summary>
    public static IEnumerable<TIn> Catch<TIn>(this IEnumerable<TIn> source, Type exceptionType)
    {
        using(IEnumerator<TIn> enumerator = source.GetEnumerator())
        {
            while(true)
            {
                bool b;
                try
                {
                    b = enumerator.MoveNext();
                }
                catch(Exception e)
                {
                    if(e.GetType() != exceptionType)
                    {
                        throw;
                    }

                    continue;
                }

                if(!b)
                {
                    break;
                }

                yield return enumerator.Current;
            }
        }
    }

    /// <summary>
    /// Returns 0 if the stream can't be read or the timeout elapses first; a timeout of -1 takes
    /// stream.ReadTimeout.
    /// </summary>
    public static async Task<int> ReadAsyncWithTimeout(this Stream stream, byte[] buffer, int offset, int count, CancellationToken token, int timeout = -1)
    {
        if(stream.CanRead)
        {
            if(timeout == -1)
            {
                timeout = stream.ReadTimeout;
            }

            var readTask = stream.ReadAsync(buffer, offset, count, token);
            Task timeoutTask = Task.Delay(timeout);

            if(await Task.WhenAny(readTask, timeoutTask) == readTask)
            {
                return await readTask;
            }
        }

        return 0;
    }
}
