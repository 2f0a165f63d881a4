namespace AlraDex
{
    public class HelperFunction
    {
        /// <summary>
        /// LRC = STX 이후 모든 바이트의 XOR (LRC 자리는 아직 0)
        /// </summary>
        public byte CalculateLRC(byte[] message)
        {
            byte lrc = 0;
            for (int i = 1; i < message.Length; i++)
            {
                lrc ^= message[i];
            }
            return lrc;
        }
    }
}
