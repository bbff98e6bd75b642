/*
 * Lists the kinds of value a dynamic parameter may hold.
 */
using System;
using System.Collections.Generic;

namespace Belnolia.Client.Admin
{
    public enum DynamicParameterType
    {
        /// <summary>
        /// Listed first, so it is the default (zero) value of the enum.
        /// </summary>
        Unknown,
        Numeric,
        Boolean,
        Text,
        Prompt,
        Queue,
        Activity,
        Qualification,
        Path,
        Planning
    }
}
