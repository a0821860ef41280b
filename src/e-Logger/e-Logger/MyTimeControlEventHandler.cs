using System;

namespace e_Logger
{
    // サンプリングクロック通知
    public delegate void MyTimeControlEventHandler(DateTime NowTime);
}
