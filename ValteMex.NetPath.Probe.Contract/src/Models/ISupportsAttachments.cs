/*
 * Exposes named byte-array attachments; callers add entries to the returned dictionary but cannot
 * replace it.
 */
namespace ValteMex.NetPath.Probe.Contract.Models
{
    using System.Collections.Generic;

    public interface ISupportsAttachments
    {
        Dictionary<string, byte[]> Attachments { get; }
    }
}
