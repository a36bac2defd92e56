// Stand-in for the Marrow SDK's hand (Il2CppSLZ.Marrow.Hand), its part in a hold taken over: a hand
// whose hold another hand took does not take hold again until its fist has opened.
namespace Il2CppSLZ.Marrow
{
    public partial class Hand
    {
        internal bool takenFrom;
    }
}
