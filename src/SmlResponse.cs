/*
 * Wraps a list of section responses, settable only within this assembly.
 */
using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    public sealed class SmlResponse
    {
        public List<SmlSectionResponse> Sections { get; internal set; }
    }
}
