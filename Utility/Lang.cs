/*
 * A language setting and a Tr extension that returns its text unchanged.
 */
namespace Utility
{
    /// <summary>
    /// 界面语言
    /// </summary>
    public static class Lang
    {
        public static string Nation = "zh-CHS";

        //界面文本为中文，没有翻译表，原样返回
        public static string Tr(this string text)
        {
            return text;
        }
    }
}
