/*
 * Serializable type with no members, described as "No content".
 */
using System;
using System.ComponentModel;

namespace Belnolia.Api.Core
{
    [Description("No content")]
    [Serializable]
    public class EmptyModel
    {
    }
}
