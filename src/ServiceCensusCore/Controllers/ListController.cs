using System.Web.Mvc;
using VNDBUtils;

namespace ServiceCensusCore.Controllers
{
    public class ListController : Controller
    {
        /// <summary>
        /// A project's records as dhtmlx grid XML: the ID field and the named fields (names or
        /// captions, comma separated), with the record URL column when asked.
        /// </summary>
        public ActionResult Grid(VNProject.ProjTemplate project, string fields, bool addRecordURL = false)
        {
            VNProject records = MvcApplication.Session.Projects.Get(project);
            DataListInfo listInfo = new DataListInfo { AddRecordURL = addRecordURL };
            string[] names = (VNProject.ID_FIELD_NAME + "," + fields).Split(',');

            foreach (string name in names)
            {
                Field field = records.Fields.GetField(name.Trim(), true);
                listInfo.Layout.Columns.Add(new ListLayoutColumn { Title = field.Caption, FieldID = field.ID, Width = 100 / names.Length });
            }

            return Content(new ListGrid(records).GetXMLList(listInfo), "text/xml");
        }
    }
}
