/*
 * Parameterless delegate used as an error callback in the parameter code.
 */
namespace daldenia.Parameter
{
    delegate void CallbackError();
}
