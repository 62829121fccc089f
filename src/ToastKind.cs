/*
 * Names four kinds of message, from plain information to error.
 */
namespace PcOptimizer;

public enum ToastKind { Info, Success, Warning, Error }
