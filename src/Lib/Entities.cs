/*
 * Defines result objects that render themselves as JSON through ToString, plus a helper that
 * prefixes error messages with an error ID.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Entities.Common
{
    public enum ErrorId { InvalidInputs }

    public static class HelpersTools
    {
        /// <summary>
        /// Each message becomes "&lt;id&gt;: &lt;message&gt;", e.g. "InvalidInputs: Name is empty".
        /// </summary>
        public static List<string> GetErrorCode(ErrorId id, IEnumerable<string> messages) => messages.Select(m => id + ": " + m).ToList();

        public static List<string> GetErrorCode(ErrorId id, string message) => GetErrorCode(id, new[] { message });
    }

    /// <summary>The answer of a job: true unless set false. MVC writes a returned result with ToString(), its JSON.</summary>
    public class OperationResult
    {
        public bool Result { get; set; } = true;
        /// <summary>
        /// Null until a caller sets it.
        /// </summary>
        public List<string> ErrorCodes { get; set; }

        /// <summary>
        /// SerializeObject(this) uses the runtime type, so an OperationResult&lt;T&gt; also writes
        /// its Data.
        /// </summary>
        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class OperationResult<T> : OperationResult
    {
        public T Data { get; set; }
    }
}

namespace ServiceCensusCore.RequestResponseEntities
{
    public class StandardResponse
    {
        public bool Result { get; set; }
        public string Redirect { get; set; }
        public string Message { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }
}
