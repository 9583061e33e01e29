/*
 * Marks a delivery failure that handlers record as a bounce with the flag false.
 */
using System;
using RepMetier.Ressources;

namespace norroZo.IMail
{
    public class UMessagePermanentException : Exception
    {
        public UMessagePermanentException(string msg)
            : base(msg)
        { }
    }
}
