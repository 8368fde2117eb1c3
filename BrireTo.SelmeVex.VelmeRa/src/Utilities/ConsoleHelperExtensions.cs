/************************************************************************
** DESCRIPTION: This library file has tools worth accessing all over a project, regardless of Package...
*************************************************************************/

using System;
using System.Diagnostics;

namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
   public static class ConsoleHelperExtensions
   {
      #region ConsoleHelperExtensions...

      /// <summary>
      /// Optionally sends a line, then reads character by character until the text ends with "&gt;
      /// " or ": " or the stream closes. Blocks if the process neither prompts nor closes. Whatever
      /// was read before an exception is still returned.
      /// </summary>
      public static string SendMessageGetResponse(this Process proc, string message = null)
      {
         string retVal = "";
         int currentCharValue = 0;
         // Reading output... from M20x testing this will succeed. From running another cmd in general this might fail... (some terminators have malformed syntax.)
         try
         {
            if (message != null)
            {
               proc.StandardInput.WriteLine(message);
            }

            do
            {
               currentCharValue = proc.StandardOutput.Read();
               if (currentCharValue != -1)
               {
                  retVal += (char)currentCharValue;
               }
            } while (!retVal.EndsWith("> ") && !retVal.EndsWith(": ") && currentCharValue != -1);

            ConsoleHelper.WriteLine(retVal);
         }
         catch (Exception ex)
         {
            ConsoleHelper.GenericExceptionMessage(ex);
         }
         
         return retVal;
      }

      #endregion
   }
}
