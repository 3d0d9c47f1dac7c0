/*
 * Renders electronic tax documents to XML by merging header and detail objects into Velocity
 * templates loaded from the folder in FAC_PARAMETROS.VRutaTemplatePlantillas. For invoices,
 * GenerarXmlVelocyty first changes the header through CalculoIGVGratuitas, PaymentTerms and
 * GuiasRemision, so the flags and totals exist before the template is merged. The other Generar
 * methods skip that step and only put their own objects into the context, each under its own keys.
 * Every render builds a fresh engine and either returns true with the text in ContenidoXml, or
 * logs the exception and returns false, leaving ContenidoXml unchanged.
 */
using log4net;
using Commons.Collections;
using NVelocity;
using NVelocity.App;
using NVelocity.Context;
using GARTALIO_BE;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZENDAREL
{
    public class ClsVelocyty
    {
        /// <summary>
        /// Shared log4net logger; render failures in this class are written here as errors.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(ClsVelocyty));
        /// <summary>
        /// Sets one of three header flags, checked in this order: a non-zero advance (MNT_ANTICIPO)
        /// wins, then a non-zero global discount, otherwise taxtotal. Values are compared as exact
        /// strings, so "0" or "0.0" count as non-zero, and so does null, since null differs from
        /// both "" and "0.00". Flags that are already true are never reset here. E.g. MNT_ANTICIPO
        /// "0.00" with MNT_TOT_DESC_GLOBAL "5.00" sets only AllowanceCharge.
        /// </summary>
        public void PaymentTerms(FAC_CABECERA oCabecera)
        {

            if (oCabecera.MNT_ANTICIPO !="" && oCabecera.MNT_ANTICIPO != "0.00")
            {
                oCabecera.prepaidpayment = true;
            }
            else
            {
                if (oCabecera.MNT_TOT_DESC_GLOBAL != "" && oCabecera.MNT_TOT_DESC_GLOBAL != "0.00")
                {
                    oCabecera.AllowanceCharge = true;
                }
                else
                {
                    oCabecera.taxtotal = true;
                }
            }

        }
        /// <summary>
        /// Sums the free-item IGV (VAL_CALCULO_IGV_GRATUITAS_mejorado) over the detail lines whose
        /// value is positive, and writes the total into MNT_TOT_TRIB_IGV_GRATUITAS as text. Any
        /// counted line with affectation code 17 also sets esivap. E.g. lines with 1.80, 0 and 3.60
        /// give 5.40; if no line is positive, the header value stays as it was.
        /// </summary>
        public void CalculoIGVGratuitas(FAC_CABECERA oCabecera, IEnumerable<FAC_DET_CABECERA> oDetCabecera)
        {
            decimal dMontcalculoems;
            dMontcalculoems = 0;
            foreach (FAC_DET_CABECERA detitem in oDetCabecera)
            {
                if (detitem.VAL_CALCULO_IGV_GRATUITAS_mejorado > 0)
                {
                    if (detitem.COD_TIP_AFECT_IGV_ITEM_int == 17)
                    {
                        oCabecera.esivap = true;
                    }
                    dMontcalculoems = dMontcalculoems + detitem.VAL_CALCULO_IGV_GRATUITAS_mejorado;
                }
            }
            if (dMontcalculoems > 0)
            {
                // decimal keeps the largest scale of its operands when adding, so 1.80 + 3.60 is
                // written as "5.40" rather than "5.4".
                oCabecera.MNT_TOT_TRIB_IGV_GRATUITAS = dMontcalculoems.ToString();
            }

        }
        /// <summary>
        /// Turns the semicolon-separated GUIA_REMISION text into one Cls_GUIA_REMISION per
        /// non-empty entry, in input order. Trailing semicolons and dots are trimmed first; e.g.
        /// "T001-1;;T001-2;." becomes "T001-1;;T001-2", splits into three pieces, and the empty
        /// middle piece is skipped, leaving two guides. A null GUIA_REMISION throws here.
        /// </summary>
        public List<Cls_GUIA_REMISION> GuiasRemision(FAC_CABECERA oCabecera)
        {
            List<Cls_GUIA_REMISION> ListGuiRem = new List<Cls_GUIA_REMISION>();

            char[] charsToTrim = { ';', '.' };
            string[] stringArrayGuiRemiss = oCabecera.GUIA_REMISION.TrimEnd(charsToTrim).Split(';');
            if (stringArrayGuiRemiss.Count() > 0)
            {
                foreach (string itemGuiaremi in stringArrayGuiRemiss)
                {
                    if (itemGuiaremi != "" && itemGuiaremi != ";" && itemGuiaremi != ";;" && itemGuiaremi != ";;;")
                    {

                        Cls_GUIA_REMISION element = new Cls_GUIA_REMISION();
                        element.SERIECORRELATIVO = itemGuiaremi;
                        ListGuiRem.Add(element);
                    }

                }
            }
            return ListGuiRem;
        }
        /// <param name="oCabecera">Objeto FAC_CABECERA</param>
        /// <param name="oDetCabecera">Objeto FAC_DET_CABECERA</param>
        /// <param name="oCreditoCuota">Objeto FAC_CREDITO_CUOTA</param>
        /// <param name="oAnticipo">Objeto FAC_ANTICIPO</param>
        /// <param name="oParametros">Objeto FAC_PARAMETROS</param>
        /// <param name="ContenidoXml">Contenido XML</param>
        /// <param name="sPlantillaXML">Plantila XML</param>
        public bool GenerarXmlVelocyty(FAC_CABECERA oCabecera,
                                       IEnumerable<FAC_DET_CABECERA> oDetCabecera,
                                       IEnumerable<FAC_CREDITO_CUOTA> oCreditoCuota,
                                       IEnumerable<FAC_ANTICIPO> oAnticipo,
                                       FAC_PARAMETROS oParametros,
                                       ref string ContenidoXml,
                                       string sPlantillaXML)
        {
            // This preparation runs before the try block, so an exception here (for example from a
            // null GUIA_REMISION) reaches the caller instead of being logged and turned into
            // false. Free-item IGV is only recomputed when the header's free total is non-zero,
            // compared as text as in PaymentTerms.
            if (oCabecera.MNT_TOT_GRATUITAS != "" && oCabecera.MNT_TOT_GRATUITAS != "0.00")
            {
                CalculoIGVGratuitas(oCabecera, oDetCabecera);
            }

            // These steps must come before Merge: the template is rendered from the header's state
            // at merge time, so anything set later would not appear in the XML.
            PaymentTerms(oCabecera);
            List<Cls_GUIA_REMISION> ListGuiRemision = GuiasRemision(oCabecera);
            string sRutaPlantillasXMLHTML = oParametros.VRutaTemplatePlantillas;
            bool bRetorno = false;
            try
            {
                VelocityContext context = new VelocityContext();
                StringWriter writer = new StringWriter();

                context.Put("objCab", oCabecera);
                if (ListGuiRemision != null)
                {
                    if (ListGuiRemision.Count >0)
                    {
                        // objVerificacion tells the template whether guides exist; when there are
                        // none, only the false flag is put and objMasGuiaRemision is left out of
                        // the context.
                        context.Put("objVerificacion", true);
                        context.Put("objMasGuiaRemision", ListGuiRemision);
                    }
                    else
                    {
                        context.Put("objVerificacion", false);
                    }
                }

                context.Put("objListDet", oDetCabecera);
                context.Put("objListCredCuota", oCreditoCuota);

                // An empty advance sequence is put into the context as null instead of as an empty
                // list. ToList enumerates oAnticipo here, and the template enumerates it again
                // during the merge.
                if (oAnticipo != null)
                {
                    if (oAnticipo.ToList().Count < 1)
                    {
                        oAnticipo = null;
                    }
                }
                
                context.Put("objListAnticipo", oAnticipo);
                // Math and Convert are put as Type objects, which makes those two .NET types
                // available to the template under these names.
                context.Put("Math", typeof(Math));
                context.Put("Convert", typeof(Convert));

                // A new engine is built and initialized on every call, with the file resource
                // loader rooted at the template folder; sPlantillaXML is resolved relative to that
                // folder.
                VelocityEngine vltEngine = new VelocityEngine();
                Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
                props.AddProperty("resource.loader", "file");
                props.AddProperty("file.resource.loader.path", sRutaPlantillasXMLHTML);

                vltEngine.Init(props);

                vltEngine.GetTemplate(sPlantillaXML).Merge(context, writer);

                // ContenidoXml is assigned only after a successful merge, so after any failure the
                // caller's previous value remains.
                ContenidoXml = writer.GetStringBuilder().ToString();
                bRetorno = true;

                if (ListGuiRemision != null)
                {
                    if (ListGuiRemision.Count > 0)
                    {
                        ListGuiRemision.Clear();
                    }
                }

                ListGuiRemision = null;

            }
            catch (Exception ex)
            {
                ex.ToString();
                bRetorno = false;
                _log.Error(ex);
            }
            return bRetorno;
        }
        /// <summary>
        /// Renders the voiding document. Failures are logged, and the caller only sees false.
        /// </summary>
        public bool GenerarXmlBajaVelocyty(FAC_CABECERA oCabecera,
                                               FAC_DET_BAJA oDetCabecerabaja,
                                               FAC_PARAMETROS oParametros,
                                               ref string ContenidoXml,
                                               string sPlantillaXML)

        {
            // Same render sequence as GenerarXmlVelocyty but without header preparation; the
            // template gets the header as objCab and the voiding detail as objDetBaja.
            string sRutaPlantillasXMLHTML = oParametros.VRutaTemplatePlantillas;
            bool bRetorno = false;
            try
            {
                VelocityContext context = new VelocityContext();
                StringWriter writer = new StringWriter();

                context.Put("objCab", oCabecera);
                context.Put("objDetBaja", oDetCabecerabaja);
                VelocityEngine vltEngine = new VelocityEngine();
                Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
                props.AddProperty("resource.loader", "file");
                props.AddProperty("file.resource.loader.path", sRutaPlantillasXMLHTML);

                vltEngine.Init(props);

                vltEngine.GetTemplate(sPlantillaXML).Merge(context, writer);

                ContenidoXml = writer.GetStringBuilder().ToString();
                bRetorno = true;


            }
            catch (Exception ex)
            {
                bRetorno = false;           
                _log.Error(ex);
            }
            return bRetorno;
        }

        /// <summary>
        /// Renders a summary document with the header as objCab and the summary lines as
        /// objDetCabResum. Unlike the sibling methods, the template name comes before
        /// FAC_PARAMETROS in the parameter list, so callers must pass them in this order.
        /// </summary>
        public bool GenerarXmlREsumenBolVelocyty(FAC_CABECERA oCabecera,
                                               IEnumerable<FAC_DET_RESUMEN> oDetCabecera,
                                               ref string ContenidoXml,
                                               string sPlantillaXML, FAC_PARAMETROS oParametros)

        {
            string sRutaPlantillasXMLHTML = oParametros.VRutaTemplatePlantillas;
            bool bRetorno = false;
            try
            {
                VelocityContext context = new VelocityContext();
                StringWriter writer = new StringWriter();

                context.Put("objCab", oCabecera);
                context.Put("objDetCabResum", oDetCabecera);
                VelocityEngine vltEngine = new VelocityEngine();
                Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
                props.AddProperty("resource.loader", "file");
                props.AddProperty("file.resource.loader.path", sRutaPlantillasXMLHTML);

                vltEngine.Init(props);

                vltEngine.GetTemplate(sPlantillaXML).Merge(context, writer);

                ContenidoXml = writer.GetStringBuilder().ToString();
                bRetorno = true;


            }
            catch (Exception ex)
            {
                bRetorno = false;
                ex.ToString();    
                _log.Error(ex);
            }
            return bRetorno;
        }
        /// <summary>
        /// Renders a retention document. Its context keys (objCabRet, objListRETDet) differ from
        /// the other renders, so a template that reads objCab finds no data here.
        /// </summary>
        public bool GenerarXmlVelocyty_RET(FAC_CABECERA_RET_BE  oCabeceraRET,
                               List<FAC_DET_CABECERA_RET_BE> oDetCabeceraRET,
                               FAC_PARAMETROS oParametros,
                               ref string ContenidoXml,
                               string sPlantillaXML)

        {

            string sRutaPlantillasXMLHTML = oParametros.VRutaTemplatePlantillas;
            bool bRetorno = false;
            try
            {
                VelocityContext context = new VelocityContext();
                StringWriter writer = new StringWriter();

                context.Put("objCabRet", oCabeceraRET);
                context.Put("objListRETDet", oDetCabeceraRET);


                VelocityEngine vltEngine = new VelocityEngine();
                Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
                props.AddProperty("resource.loader", "file");
                props.AddProperty("file.resource.loader.path", sRutaPlantillasXMLHTML);

                vltEngine.Init(props);

                vltEngine.GetTemplate(sPlantillaXML).Merge(context, writer);

                ContenidoXml = writer.GetStringBuilder().ToString();
                bRetorno = true;

            }
            catch (Exception ex)
            {
                bRetorno = false;
                ex.ToString();
                _log.Error(ex);
            }
            return bRetorno;
        }

        /// <summary>
        /// Renders a remission guide under the keys objCabGR and objListGRDet; failures are logged,
        /// return false and leave ContenidoXml unchanged.
        /// </summary>
        public bool GenerarXmlVelocyty_GuiaRemision(FAC_CABECERA_GUIA_REMISION oCabeceraGR,
                                                    List<FAC_DET_CABECERA_GUIA_REMISION> oDetCabeceraGR,
                                                    FAC_PARAMETROS oParametros,
                                                    ref string ContenidoXml,
                                                    string sPlantillaXML)

        {
            string sRutaPlantillasXMLHTML = oParametros.VRutaTemplatePlantillas;
            bool bRetorno = false;
            try
            {
                VelocityContext context = new VelocityContext();
                StringWriter writer = new StringWriter();

                context.Put("objCabGR", oCabeceraGR);
                context.Put("objListGRDet", oDetCabeceraGR);


                VelocityEngine vltEngine = new VelocityEngine();
                Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
                props.AddProperty("resource.loader", "file");
                props.AddProperty("file.resource.loader.path", sRutaPlantillasXMLHTML);

                vltEngine.Init(props);

                vltEngine.GetTemplate(sPlantillaXML).Merge(context, writer);

                ContenidoXml = writer.GetStringBuilder().ToString();
                bRetorno = true;
            }
            catch (Exception ex)
            {
                bRetorno = false;
                _log.Error(ex);
            }
            return bRetorno;
        }
    }
}
