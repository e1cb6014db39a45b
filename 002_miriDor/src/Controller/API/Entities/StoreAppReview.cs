/*
 * One review: rating, title, comment, the reviewer's name and id, and createdAt. The mapper
 * requires createdAt to carry a DateTime Kind when sent to script, unless it is the default value.
 */
using System;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class StoreAppReview : PlainObject
    {
        public int rating { get; set; }
        public string title { get; set; }
        public string comment { get; set; }
        public string userName { get; set; }
        public DateTime createdAt { get; set; }
        public int userId { get; set; }
    }
}
