/*
 * Exception type with only a parameterless constructor and no members of its own.
 */
using Microsoft.Phone.Controls;
using System;
using System.Windows;

namespace PerfectScan
{
    public class CloseAppException : Exception
    {
        public CloseAppException()
            : base()
        {
        }

    }
}
