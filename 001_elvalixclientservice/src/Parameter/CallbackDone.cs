/*
 * Parameterless delegate used as a completion callback in the parameter code.
 */
namespace daldenia.Parameter
{
    delegate void CallbackDone();
}
