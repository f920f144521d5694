/*
 * Flag set of wood kinds that can be combined, with None as zero.
 */
using System;

namespace HeimToolz
{
    [Flags]
    public enum KilnWoodTypes
    {
        None = 0,
        Wood = 1,
        CoreWood = 2,
        FineWood = 4,
        YggdrasilWood = 8
    }
}
