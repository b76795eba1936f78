/*
 * An AggregateException that carries the failures of a mail send together with the addresses the
 * mail did reach, so a caller can report a partial send.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net.Mail;

namespace Oblatix.ManicTime.Server.Mailing
{
    [Serializable]
    public class MailSendException : AggregateException
    {
        public IReadOnlyList<MailAddress> SuccessfullySentTo { get; }

        public MailSendException(IEnumerable<Exception> innerExceptions, IReadOnlyList<MailAddress> successfullySentTo)
            : base(innerExceptions)
        {
            SuccessfullySentTo = successfullySentTo;
        }
    }
}
