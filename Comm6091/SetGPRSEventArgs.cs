/*
 * Carries the status code returned after the GPRS settings are written; the parameterless
 * constructor sets it to 0.
 */
using System;

namespace Comm6091
{
    public class SetGPRSEventArgs : EventArgs
    {
        int m_Result;

        public SetGPRSEventArgs()
        {
            m_Result = 0;
        }
        public SetGPRSEventArgs(int Result)
        {
            m_Result = Result;
        }

        public int Result
        {
            get { return m_Result; }
        }
    }
}
