/*
 * Holds the contact details entered during setup and turns them into a Contact entity.
 */
using System;
using miriDor.Model.ApiEntities;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.Entities
{
    class SetupContact : PlainObject
    {
        public String contactEmail { get; set; }
        public String contactFirstName { get; set; }
        public String contactLastName { get; set; }
        public String aboutMe { get; set; }
        public Base64Image image { get; set; }

        public Contact AsEntity()
        {
            // Only the four text fields are copied; image is not carried into the entity.
            return new Contact() { contactEmail = this.contactEmail, contactFirstName = this.contactFirstName, contactLastName = this.contactLastName, aboutMe = this.aboutMe };
        }
    }
}
