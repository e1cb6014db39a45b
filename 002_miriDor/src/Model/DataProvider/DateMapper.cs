/*
 * NPoco mapper that marks values read into properties typed exactly DateTime as
 * DateTimeKind.Local; other members and nullable dates use the default conversion.
 */
using NPoco;
using System;
using System.Reflection;

namespace miriDor.Model.DataProvider
{
    class DateMapper : DefaultMapper    
    {
        public override Func<object, object> GetFromDbConverter(MemberInfo mi, Type sourceType)
        {
            if(!(mi is PropertyInfo))
                return base.GetFromDbConverter(mi, sourceType);

            if((mi as PropertyInfo).PropertyType != typeof(DateTime))
                return base.GetFromDbConverter(mi, sourceType);

            return obj => {
               // The ticks are copied unchanged, so no offset is applied and only the Kind
               // changes; a later ToUniversalTime then shifts the value by the local offset.
               return new DateTime(((DateTime)obj).Ticks, DateTimeKind.Local);
            };
        }
    }
}
