/*
 * Generic Func and Action delegate shapes used for calls between the main program and this module.
 */
namespace Utility
{
    /// <summary>
    /// 与主程序交互所用的委托类型
    /// </summary>
    public delegate TResult Func<out TResult>();

    public delegate TResult Func<in T, out TResult>(T arg);

    public delegate void Action<in T1, in T2>(T1 arg1, T2 arg2);
}
