/*
 * Holds one query condition as three strings: the field, the comparison operator and the value.
 */
using ObraVan;
namespace ESBase
{
    public  class CESType_ESQryCond
    {
        public string Field;//要比较的字段，一般为虚拟字段或字段名
        public string Op;//比较符，包含,!包含(not like),=,!=,>,<,>=,<=，为空在数据库中为null，isnull空值或为null,!isnull 不为空值且不为null，有值
        public string Value;//值，请使用esQryValue

    }
}
