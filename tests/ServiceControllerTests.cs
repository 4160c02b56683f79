/*
 * Tests that ServiceController returns a service's logon account, and that its failures name the
 * call that failed, using a services list file whose path the constructor places in an environment
 * variable.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    // Part 008 through ServiceController.ServiceController as part 007 calls it, over the advapi32 stand-in
    // reading tests/data/008/services.txt (name, binary path, start type, logon user).
    public class ServiceControllerTests
    {
        public ServiceControllerTests()
        {
            // xUnit builds a new instance for each test, so the variable is set again before every
            // test; the path is resolved under the test output folder, so the data file must be
            // copied there.
            Environment.SetEnvironmentVariable("ADVAPI32_SERVICES",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "008", "services.txt"));
        }

        /// <summary>
        /// The optional arguments default to null, so calls without credentials pass a null domain,
        /// user and password.
        /// </summary>
        private static string LogOnUserName(string service, string machine, string domain = null, string user = null, string password = null)
            => new ServiceController.ServiceController(service, machine, domain, user, password).LogOnUserName;

        [Fact]
        public void LogOnUserName_OfListedService_WithAndWithoutImpersonation()
        {
            Assert.Equal(@".\sqlsvc", LogOnUserName("MSSQL$SQLEXPRESS", "."));
            Assert.Equal(@"NT Service\MSSQLSERVER", LogOnUserName("MSSQLSERVER", Environment.MachineName, "CONTOSO", "sqladmin", "secret"));
        }

        [Fact]
        public void LogOnUserName_UnknownService_FailsInOpenService()
        {
            var e = Assert.Throws<Exception>(() => LogOnUserName("NoSuchService", "."));
            // Only the prefix is compared; any text after the error code may vary.
            Assert.StartsWith("OpenService failed: 1060 : ", e.Message);
        }

        [Fact]
        public void LogOnUserName_UnknownMachine_FailsInOpenSCManager()
        {
            // An unknown machine fails before any service lookup, so the error names OpenSCManager
            // rather than OpenService.
            var e = Assert.Throws<Exception>(() => LogOnUserName("MSSQLSERVER", "nosuchmachine", "CONTOSO", "sqladmin", "secret"));
            Assert.StartsWith("OpenSCManager failed: 1722 : ", e.Message);
        }
    }
}
