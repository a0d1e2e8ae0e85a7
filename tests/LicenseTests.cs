/*
 * Tests licence validation: blank, badly formed and unconfirmed keys are each refused with their
 * own error, and a licence counts as expired once less than a whole day is left.
 */
using System;
using NBomber.Domain;
using Xunit;

namespace LoadCluster.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Validates at the current UTC time, blocking on the task, then unwraps the
        /// AppError.License case to its LicenseError; any other error case fails the cast.
        /// </summary>
        private static NBomber.Errors.LicenseError error(string key)
        {
            var result = License.Validation.validate(DateTime.UtcNow, key).Result;
            Assert.True(result.IsError);
            return (NBomber.Errors.LicenseError)((NBomber.Errors.AppError.License)result.ErrorValue).error;
        }

        [Fact]
        public void empty_malformed_and_unconfirmed_keys_are_refused()
        {
            // A key of whitespace only counts as an empty licence.
            Assert.True(error("  ").IsLicenseEmpty);
            Assert.True(error("not-a-key").IsInvalidFormat);
            // no licence server answers here: a well-formed key fails closed
            Assert.True(error(Guid.NewGuid().ToString()).IsLicenseServerError);
        }

        [Fact]
        public void a_licence_expires_when_less_than_a_whole_day_is_left()
        {
            // A fixed instant, so the two offsets below are exact.
            var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
            // 25 hours left passes; 23 hours left is under a day and fails.
            Assert.True(License.Validation.checkExpiration(now, new LicenseResponse(now.AddDays(1).AddHours(1))).IsOk);
            Assert.True(License.Validation.checkExpiration(now, new LicenseResponse(now.AddHours(23))).IsError);
        }
    }
}
