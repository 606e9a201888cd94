/*
 * Sends a string to another top-level window, found by its exact title, using the Win32
 * WM_COPYDATA message. The public SendMessage looks up the window, packs the text into a
 * CopyDataStruct and calls the native SendMessage. That call blocks until the receiving window has
 * handled the message. The method returns -1 when the text is null or no window has that title,
 * and otherwise returns the receiver's reply.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace AlraTro.DataLayer
{
    class ProcessMessageHelper
    {
        private static ProcessMessageHelper instance;
        private ProcessMessageHelper()
        { 

        }
        /// <summary>
        /// 获取单例
        /// </summary>
        public static ProcessMessageHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }
        /// <summary>
        /// 创建单例
        /// </summary>
        public static void CreateInstance()
        {
            instance = new ProcessMessageHelper();
        }

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        // 用于进程间通讯的windows message消息
        public const int WM_COPYDATA = 0x4A;
        
        /// <summary>
        /// The field order and sequential layout must match the Win32 COPYDATASTRUCT. LPStr
        /// marshals lpData as a null-terminated ANSI string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(
                                IntPtr hWnd,        // handle to destination window 
                                int Msg,            // message 
                                int wParam,         // first message parameter 
                                ref CopyDataStruct lParam  // second message parameter 
                                );
        /// <summary>
        /// 发送进程消息
        /// </summary>
        /// <param name="windowName">窗体名称</param>
        /// <param name="strMsg">需要传递的消息</param>
        /// <returns></returns>
        public static int SendMessage(string windowName, string strMsg)
        {
            int result = -1;
            if (strMsg == null)
                return result;
 
            // Passing null for the class name lets a window of any class match, as long as its
            // title is the same.
            IntPtr h = ProcessMessageHelper.FindWindow(null,
                 windowName);
            if (h != IntPtr.Zero)
            {
                ProcessMessageHelper.CopyDataStruct copydatastruct;
                copydatastruct.dwData = IntPtr.Zero;
                copydatastruct.lpData = strMsg;
                // The byte count uses the system's default ANSI encoding plus one byte for the
                // terminator, so "abc" gives 3 + 1 = 4.
                copydatastruct.cbData = System.Text.Encoding.Default.GetBytes(strMsg).Length + 1;
                int _wParam = 0;
                result = ProcessMessageHelper.SendMessage(h, ProcessMessageHelper.WM_COPYDATA,
                            _wParam, ref copydatastruct);
            }
            return result;
        }

    }
}
