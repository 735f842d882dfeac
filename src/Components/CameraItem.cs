/*
 * Holds a required camera Id and derives a display name from it on each read.
 */
using System;

using CalvaVo.Utilities;

namespace CalvaVo.Components
{
    public record CameraItem
    {
        public required string Id {  get; init; }

        public string DisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(Id))
                    return Id;
                else
                {
                    string[] split = Id.Split('@');
                    // split[0] is the text before the first '@', or the whole Id if there is none,
                    // so "cam@host" gives "cam" followed by GenerateSha256Hash("cam@host").
                    return split[0] + Utilities.Utilities.GenerateSha256Hash(Id);
                }

            }
        }

    }
}
