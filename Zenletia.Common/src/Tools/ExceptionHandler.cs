/*
 * Takes the sender and the exception, and returns a bool to its caller.
 */
namespace Zenletia.Common.Tools;

public delegate bool ExceptionHandler(object sender, Exception exception);
