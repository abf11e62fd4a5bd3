/*
 * Declares the delegate type for methods that receive one LogItem.
 */
namespace Fenrivio.Util
{
    public delegate void LogHandler(LogItem logItem);
}
