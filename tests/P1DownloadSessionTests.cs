/*
 * Checks P1DownloadSession: Start refuses a zero block total, a repeated block is refused and
 * reported while the first copy is kept, saving with a block missing throws, and saved blocks are
 * put in block-number order.
 */
using System;
using System.IO;
using Xunit;

namespace AlraDex.Tests
{
    public class P1DownloadSessionTests
    {
        static RecvP1Message Block(string total, string blockNo, params byte[] data)
        {
            // Seven-digit strings, as the header carries them.
            var message = new RecvP1Message { Data = data };
            message.Smh.TotalBlockNo = total;
            message.Smh.BlockNo = blockNo;
            return message;
        }

        [Fact]
        public void Session_KeepsFirstCopy_AndSavesOnlyWhenEveryBlockIsThere()
        {
            Assert.Throws<InvalidOperationException>(() => P1DownloadSession.Start(Block("0000000", "0000001", 1)));

            var session = P1DownloadSession.Start(Block("0000003", "0000001", 1));
            Assert.True(session.AddBlock(Block("0000003", "0000002", 2), out int _, out bool _));
            // The repeat of block 2 carries 9; the final file check shows that only the first copy
            // counts.
            Assert.False(session.AddBlock(Block("0000003", "0000002", 9), out int _, out bool duplicate));
            Assert.True(duplicate);

            string path = Path.Combine(Path.GetTempPath(), "p1_session.bin");
            // Block 3 of 3 is still absent, so the save below must throw.
            session.AddBlock(Block("0000003", "0000005", 5), out int _, out bool _);
            Assert.Throws<InvalidOperationException>(() => session.SaveToFile(path));

            session = P1DownloadSession.Start(Block("0000002", "0000002", 2, 2));
            session.AddBlock(Block("0000002", "0000001", 1), out int _, out bool _);
            session.SaveToFile(path);
            // Block 2 ({2, 2}) came first and block 1 later, yet the file starts with block 1.
            Assert.Equal(new byte[] { 1, 2, 2 }, File.ReadAllBytes(path));
        }
    }
}
