/*
 * Names the poses that can be passed to BondrewdBoneSync.SetPose, with None as zero; the states
 * here request Blessing.
 */
namespace BondrewdMod
{
    public enum BondrewdPose
    {
        None = 0,
        Sparagmos = 1,
        Shaker = 2,
        Gangway = 3,
        ThirdWorks = 4,
        FarCaress = 5,
        Blessing = 6,
        WhistleInspect = 7,
        ArtifactStudy = 8,
        CoatSweep = 9,
        AbyssalChannel = 10
    }
}
