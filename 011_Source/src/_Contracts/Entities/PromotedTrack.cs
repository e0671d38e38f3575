/*
 * Places an ExtendedTrack under an application and a service type with a list of tags; Tags has no
 * initializer and is null until assigned.
 */
using System;
using System.Collections.Generic;
using PetaPoco;
using Sony.Norraro.Contracts.Definitions;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class PromotedTrack
    {
        public const string Version = "2";

        public int Id { get; set; }

        public int ApplicationId { get; set; }

        public ServiceType ServiceType { get; set; }

        public ExtendedTrack ExtendedTrack { get; set; }

        public List<Tag> Tags { get; set; }
    }
}
