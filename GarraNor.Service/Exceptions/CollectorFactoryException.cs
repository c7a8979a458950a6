/*
 * Defines the exception type that the collector-gathering code raises and that the scan loop in
 * the service catches separately.
 */
using System;
using System.ServiceProcess;
using System.Management;

using GarraNor.Data;
using GarraNor.Data.Contracts;


namespace GarraNor.Service
{
    public sealed class CollectorFactoryException : Exception
    {
        public CollectorFactoryException() { }
        public CollectorFactoryException(string Message) : base(Message) { }
        public CollectorFactoryException(string Message, Exception Inner): base(Message, Inner) { }
    }
}
