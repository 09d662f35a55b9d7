/*
 * Parameter kinds, numbered from 1 starting with Unknown, then Boolean.
 */
using System;

namespace daldenia.Parameter
{
    public enum ParameterType
    {
        Unknown = 1,
        Boolean,
        Number,
        String,
        KeyValue
    }
}
