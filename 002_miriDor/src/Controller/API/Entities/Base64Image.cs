/*
 * Image carried as the image string together with its x and y offsets, height and width as
 * integers.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class Base64Image : PlainObject
    {
        public string image { get; set; }
        public int xOffset { get; set; }
        public int yOffset { get; set; }
        public int height { get; set; }
        public int width { get; set; }
    }
}
