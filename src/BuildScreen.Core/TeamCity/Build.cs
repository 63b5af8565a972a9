/*
 * Plain data holder for one TeamCity build as RestClient fills it: ids and status as strings,
 * start and finish times as parsed dates, plus its build type and project.
 */
using System;

namespace BuildScreen.Core.TeamCity
{
    public class Build
    {
        public string Id { get; set; }

        public string Number { get; set; }

        public string Status { get; set; }

        public string StatusText { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime FinishDate { get; set; }

        public string TypeId { get; set; }

        public string TypeName { get; set; }

        public string ProjectId { get; set; }

        public string ProjectName { get; set; }
    }
}
