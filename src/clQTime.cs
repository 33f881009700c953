/*
 * Builds a DateTime from the Windows high-resolution performance counter, anchored once to
 * DateTime.Now, so later readings advance with the counter instead of the system clock.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// 微软TICK计时器
/// </summary>
[SecuritySafeCritical]
internal class clQTime
{
    /// <summary>
    /// Cached counter frequency: 0 means not yet queried, and -1 means the counter is unavailable.
    /// </summary>
    private static long m_llpFrequency;
    /// <summary>
    /// Offset in DateTime ticks between the wall clock and the counter reading, set on the first
    /// call.
    /// </summary>
    private static long m_llpTickBasic;
    private clQTime() { }

    #region 函数: InternalGetLowResTime
    /// <summary>
    /// Returns the counter as 100-nanosecond units, the unit of DateTime.Ticks: counter × 10^7 /
    /// frequency. With frequency 10,000,000 and counter 5,000,000, the result is 5,000,000 ticks,
    /// half a second.
    /// </summary>
    private static long InternalGetLowResTime()
    {
        long llpFrequency = m_llpFrequency;
        if (llpFrequency == 0L)
        {
            if (QueryPerformanceFrequency(ref llpFrequency) == false)
                m_llpFrequency = -1L;
            else
                m_llpFrequency = llpFrequency;
        }

        // Without a counter, the millisecond TickCount is scaled by 10,000 to the same
        // 100-nanosecond unit.
        if (llpFrequency == -1L)
            return Environment.TickCount * 10000L;

        long llpCounter = 0L;
        QueryPerformanceCounter(ref llpCounter);

        return (long)((double)llpCounter * 1000d * 10000d / llpFrequency);
    }
    #endregion

    #region Interface: QueryPerformanceCounter
    /// <summary>
    /// 拿高精度计时器的滴答数
    /// </summary>
    /// <param name="llpCounter"></param>
    /// <returns></returns>
    [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
    internal static extern bool QueryPerformanceCounter([In, Out] ref long llpCounter);
    #endregion

    #region Interface: QueryPerformanceFrequency
    /// <summary>
    /// 获得时钟频率
    /// </summary>
    /// <param name="llpFrequency"></param>
    /// <returns></returns>
    [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
    internal static extern bool QueryPerformanceFrequency([In, Out] ref long llpFrequency);
    #endregion

    #region 函数: InternalCurrentCgTimepointer
    /// <summary>
    /// 获得当前时间
    /// </summary>
    /// <returns></returns>
    internal static DateTime InternalCurrentCgTimepointer()
    {
        // The first call stores the offset and returns DateTime.Now; later calls add the current
        // reading to that offset.
        if (clQTime.m_llpTickBasic == 0L)
        {
            long llpLowResTime = clQTime.InternalGetLowResTime();
            DateTime csDtm = DateTime.Now;
            clQTime.m_llpTickBasic = csDtm.Ticks - llpLowResTime;
            return csDtm;
        }

        return new DateTime(clQTime.m_llpTickBasic + clQTime.InternalGetLowResTime());
    }
    #endregion
}
