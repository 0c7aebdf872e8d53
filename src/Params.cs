/*
 * Keeps the network limits in static fields that model code reads directly, such as MaxCluster in
 * Cluster.addNode. The editable limits are exposed through instance properties that read and write
 * those statics. Category, DisplayName and Description label the properties for a PropertyGrid,
 * and XmlElement names them for XmlSerializer. Loading an instance therefore overwrites the shared
 * values, and every instance sees the same settings.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace GartaRex
{
    public class Params
    {
        /// <summary>
        /// INFINITY, PolePositionPrecision and HomePositionPrecision have no property, so they are
        /// neither shown for editing nor saved.
        /// </summary>
        public static int INFINITY = 10000000;

        public static int MaxCluster = 16;
        /// <summary>
        /// Lengths are in metres, as the property descriptions state.
        /// </summary>
        public static float HomeRunMaxLength = 45;
        public static float CableRunMaxLength = 55;
        public static float DropPathMaxLength = 330;
        public static float PolePositionPrecision = 3;
        public static float HomePositionPrecision = 5;
        public static int PrintLevel = 0;

        /// <summary>
        /// A new value applies to later addNode calls only; homes already placed in clusters are
        /// not moved.
        /// </summary>
        [Category("Параметры сети")]
        [DisplayName("Размер кластера")]
        [Description("Максимальное число домов в кластере")]
        [XmlElement("Размер_кластера")]
        public int maxCluster
        {
            get { return Params.MaxCluster; }
            set { Params.MaxCluster = value; }
        }
        [Category("Параметры сети")]
        [DisplayName("Максимальный пролет к дому")]
        [Description("Максимальная длина пролета к дому, м")]
        [XmlElement("Максимальный_пролет_к_дому")]
        public float maxHR
        {
            get { return Params.HomeRunMaxLength; }
            set { Params.HomeRunMaxLength = value; }
        }
        [Category("Параметры сети")]
        [DisplayName("Максимальный пролет")]
        [Description("Максимальная длина пролета, м")]
        [XmlElement("Максимальный_пролет")]
        public float maxCR
        {
            get { return Params.CableRunMaxLength; }
            set { Params.CableRunMaxLength = value; }
        }
        [Category("Параметры сети")]
        [DisplayName("Максимальная длина дропа")]
        [Description("Максимальная длина абонентского отвода, м")]
        [XmlElement("Максимальная_длина_дропа")]
        public float maxDrop
        {
            get { return Params.DropPathMaxLength; }
            set { Params.DropPathMaxLength = value; }
        }
        [Category("Параметры работы программы")]
        [DisplayName("Уровень отладочной печати")]
        [Description("Уровень детализации протокола выполнения в log-файле")]
        [XmlElement("Уровень_отладочной_печати")]
        public int printLevel
        {
            get { return Params.PrintLevel; }
            set { Params.PrintLevel = value; }
        }
    }
}
