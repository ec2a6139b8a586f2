/*
 * Holds two static values shared by the follower commands: the frame of the latest recall and the
 * end of a three-second advance window. Recall closes the window and makes BeginAdvance refuse
 * that same frame, and Reset clears both.
 */
namespace Zenberen.FollowerCommands
{
    public static class CommandState
    {
        private static int recallFrame = -1;
        private static float advanceUntil;

        public static bool BeginAdvance(int frame, float now)
        {
            if (frame == recallFrame)
                return false;

            advanceUntil = now + 3f;
            return true;
        }

        public static bool IsAdvanceActive(float now)
        {
            return advanceUntil > 0f && now < advanceUntil;
        }

        public static void Recall(int frame)
        {
            advanceUntil = 0f;
            recallFrame = frame;
        }

        public static void Reset()
        {
            advanceUntil = 0f;
            recallFrame = -1;
        }
    }
}
