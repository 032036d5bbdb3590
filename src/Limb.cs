using System;

namespace RepoLimbMod;

// En status rymmer alla förlorade lemmar som bitar.
[Flags]
internal enum Limb
{
    None = 0,
    LeftArm = 1,
    RightArm = 2,
    LeftLeg = 4,
    RightLeg = 8,
    Arms = LeftArm | RightArm,
    Legs = LeftLeg | RightLeg,
}
