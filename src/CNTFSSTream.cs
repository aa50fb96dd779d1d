using System;
using System.IO;

namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    /// <summary>
    /// Index streams of the trace log. Each offset is appended as one line of text to the
    /// alternate data stream "file:stream". CTrace calls this while it flushes, so nothing here
    /// logs through CTrace.
    /// </summary>
    public static class CNTFSSTream
    {
        /// <summary>
        /// Returns 0, or 500 when the stream cannot be written.
        /// </summary>
        public static int hrAppendNTFSStream(string strFileName, string strStreamName, Int64 iOffset)
        {
            int hr = 0;
            try
            {
                File.AppendAllText(strFileName + ":" + strStreamName, iOffset + Environment.NewLine);
            }
            catch (Exception)
            {
                hr = 500;
            }
            return hr;
        }
    }
}
