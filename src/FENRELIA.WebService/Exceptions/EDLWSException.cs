/*
 * Signals a WebSocket frame that could not be deserialized, ending that connection's loop.
 */
using System;

namespace FENRELIA.WebService.Exceptions
{
    public class EDLWSException : Exception
    {
    }
}
