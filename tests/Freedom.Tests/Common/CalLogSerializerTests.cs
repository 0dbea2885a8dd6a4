/*
 * Checks that an activity log written directly with protobuf-net reads back through
 * CalLogSerializer with its single signature, both activities, their times and their pass flags.
 * It also checks that activity types written as CalibrationAttempt and DriftTest come back as Cal
 * and Drift.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cyvotro.Cal.CalLogs;
using Cyvotro.Common.CalLogs;
using ProtoBuf;
using Xunit;

namespace Freedom.Tests.Common
{
    public class CalLogSerializerTests
    {
        [Fact]
        public void ASerializedLogReadsBackWithItsActivities()
        {
            // A fixed UTC time, so the read-back time can be compared exactly.
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var log = new SerializableActivityLog
            {
                Signatures = new List<Signature>
                {
                    new Signature
                    {
                        Activities = new List<Activity>
                        {
                            new Activity { ActivityType = ActivityTypeEnum.CalibrationAttempt, ActivityTime = time, Pass = true },
                            new Activity { ActivityType = ActivityTypeEnum.DriftTest, ActivityTime = time, Pass = false }
                        }
                    }
                }
            };

            SerializableActivityLog read;
            using (var stream = new MemoryStream())
            {
                // Writing uses protobuf-net's Serializer and reading uses CalLogSerializer, so the
                // test covers the app's read path on plain protobuf data.
                Serializer.Serialize(stream, log);
                // Rewinding to the start is needed; without it the reader would start at the end
                // of what was just written.
                stream.Position = 0;
                read = CalLogSerializer.Deserialize(stream);
            }

            // Assert.Single fails unless exactly one signature came back.
            var activities = Assert.Single(read.Signatures).Activities;
            Assert.Equal(2, activities.Count);
            // The app's names are the stored Cal and Drift values, so logs already written keep their meaning.
            Assert.Equal(ActivityTypeEnum.Cal, activities[0].ActivityType);
            Assert.Equal(ActivityTypeEnum.Drift, activities[1].ActivityType);
            Assert.Equal(time, activities[0].ActivityTime);
            Assert.True(activities[0].Pass);
            Assert.False(activities[1].Pass);
        }
    }
}
