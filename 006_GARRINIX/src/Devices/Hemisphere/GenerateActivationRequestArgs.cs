/*
 * Carries the subject and body of an activation request email from the subscription page to the
 * receiver that raises it.
 */
using System;

namespace GARRINIX.Devices.Hemisphere
{
    public class GenerateActivationRequestArgs : EventArgs
    {
        public string EmailSubject { get; }
        public string EmailBody    { get; }

        public GenerateActivationRequestArgs(string emailSubject, string emailBody)
        {
            EmailSubject = emailSubject;
            EmailBody    = emailBody;
        }

    }
}
