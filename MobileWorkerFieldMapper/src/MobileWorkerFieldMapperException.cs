/*
 * Raised when fetching Mobile Worker fields fails; it adds only the two base constructors.
 */
using System;

namespace MobileWorkerFieldMapper
{
    class MobileWorkerFieldMapperException:Exception
    {
        public MobileWorkerFieldMapperException():base(){

        }
        public MobileWorkerFieldMapperException(string message):base(message) { 
        
        }
    }
}
