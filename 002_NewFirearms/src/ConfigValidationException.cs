/*
 * Exception whose message lists each validation error on its own line, indented and prefixed with
 * a dash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NewFirearms {
	internal sealed class ConfigValidationException : Exception {
		internal ConfigValidationException(IEnumerable<string> errors, Exception inner = null) : base(string.Join("\n", errors.Select(error => "  - " + error)), inner) { }
	}
}
