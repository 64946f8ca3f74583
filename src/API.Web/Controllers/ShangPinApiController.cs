    /*
     * Provides the product (ShangPin) HTTP endpoints: listing, incremental download, single
     * lookup, editing, and adding or removing images. The query endpoints load an XML settings
     * string into RequestWrapper, turn it into a parameter query, and fetch rows through
     * ShangPinService. Each returned row then gets colour, size and image data from further
     * per-product service calls. The upload endpoints write files under ~/GoodsImages/{spdm}/,
     * checking every built path with IsUnderFolder before creating or saving. They then pass the
     * file to ImageUtil and record it through the service, while ModifyPicName and ModifyTime
     * update the ShangPin row itself.
     */
    using Grady.Core;
    using Grady.Utils;
    using Newtonsoft.Json.Linq;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Web;
    using System.Web.Http;
    using API.Web.Models;
    using System.Data;

    namespace API.Web.Controllers
    {
        /// <summary>
        /// 商品接口控制器
        /// </summary>
        public class ShangPinApiController : ApiController
        {
            /// <summary>
            /// 获取商品
            /// </summary>
            /// <param name="request">路由参数包括goodsextend,byzd3,byzd4,byzd5,fjsx1..fjsx16</param>
            /// <returns>GenRet</returns>
            public object Get(RequestWrapper request)
            {
                // The settings give the select list, the joins and the filterable fields that
                // RequestWrapper turns into a query. PINPAI, DALEI, JIJIE and FJSX1 to FJSX6 are
                // inner joins, so a product with no matching row in any of them is left out of the
                // list. FJSX7 to FJSX16 and SHANGPIN_A are left joins, so their columns come back
                // null instead. WITH(NOLOCK) is the SQL Server hint that reads without shared
                // locks, so rows still being written may be returned.
                string optionStr = @"<settings defaultOrderBy='ShangPin.BYZD14 Desc'>
                            <select>
                                ShangPin.SPDM,SPMC,ZJF,DWMC,
                                ShangPin.BYZD3,PINPAI.PPMC,ShangPin.BYZD4,DALEI.DLMC,ShangPin.BYZD5,JIJIE.JJMC,ShangPin.BYZD8,
                                ShangPin.FJSX1,FJSX1.SXMC AS SXMC1,ShangPin.FJSX2,FJSX2.SXMC AS SXMC2,ShangPin.FJSX3,FJSX3.SXMC AS SXMC3,ShangPin.FJSX4,FJSX4.SXMC AS SXMC4,
                                ShangPin.FJSX5,FJSX5.SXMC AS SXMC5,ShangPin.FJSX6,FJSX6.SXMC AS SXMC6,ShangPin.FJSX7,FJSX7.SXMC AS SXMC7,ShangPin.FJSX8,FJSX8.SXMC AS SXMC8,
                                ShangPin.FJSX9,FJSX9.SXMC AS SXMC9,ShangPin.FJSX10,FJSX10.SXMC AS SXMC10,ShangPin.FJSX11,FJSX11.SXMC AS SXMC11,ShangPin.FJSX12,FJSX12.SXMC AS SXMC12,
                                ShangPin.FJSX13,FJSX13.SXMC AS SXMC13,ShangPin.FJSX14,FJSX14.SXMC AS SXMC14,ShangPin.FJSX15,FJSX15.SXMC AS SXMC15,ShangPin.FJSX16,FJSX16.SXMC AS SXMC16,
                                BZJJ,JJ1,JJ2,BZSJ,SJ1,SJ2,SJ3,SJ4,CBJE,
                                PIC,ShangPin.BYZD14,ShangPin.BYZD15,BYZD18,TZSY,BZHU,SHANGPIN_A.GHSDM,SHANGPIN_A.GHSMC,SHANGPIN_A.BYZD3 AS JDR,SHANGPIN_A.BYZD4 AS XGR
                            </select>
                            <from>
                                ShangPin WITH(NOLOCK)
                                inner join PINPAI WITH(NOLOCK) on ShangPin.BYZD3 = PINPAI.PPDM 
                                inner join DALEI WITH(NOLOCK) on ShangPin.BYZD4 = DALEI.DLDM 
                                inner join JIJIE WITH(NOLOCK) on ShangPin.BYZD5 = JIJIE.JJDM 
                                inner join FJSX1 WITH(NOLOCK) on ShangPin.FJSX1 = FJSX1.SXDM 
                                inner join FJSX2 WITH(NOLOCK) on ShangPin.FJSX2 = FJSX2.SXDM 
                                inner join FJSX3 WITH(NOLOCK) on ShangPin.FJSX3 = FJSX3.SXDM 
                                inner join FJSX4 WITH(NOLOCK) on ShangPin.FJSX4 = FJSX4.SXDM 
                                inner join FJSX5 WITH(NOLOCK) on ShangPin.FJSX5 = FJSX5.SXDM 
                                inner join FJSX6 WITH(NOLOCK) on ShangPin.FJSX6 = FJSX6.SXDM 
                                left join FJSX7 WITH(NOLOCK) on ShangPin.FJSX7 = FJSX7.SXDM 
                                left join FJSX8 WITH(NOLOCK) on ShangPin.FJSX8 = FJSX8.SXDM 
                                left join FJSX9 WITH(NOLOCK) on ShangPin.FJSX9 = FJSX9.SXDM 
                                left join FJSX10 WITH(NOLOCK) on ShangPin.FJSX10 = FJSX10.SXDM 
                                left join FJSX11 WITH(NOLOCK) on ShangPin.FJSX11 = FJSX11.SXDM 
                                left join FJSX12 WITH(NOLOCK) on ShangPin.FJSX12 = FJSX12.SXDM 
                                left join FJSX13 WITH(NOLOCK) on ShangPin.FJSX13 = FJSX13.SXDM 
                                left join FJSX14 WITH(NOLOCK) on ShangPin.FJSX14 = FJSX14.SXDM 
                                left join FJSX15 WITH(NOLOCK) on ShangPin.FJSX15 = FJSX15.SXDM 
                                left join FJSX16 WITH(NOLOCK) on ShangPin.FJSX16 = FJSX16.SXDM 
                                left join SHANGPIN_A WITH(NOLOCK) on ShangPin.SPDM = SHANGPIN_A.SPDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='goodsextend' cp='mullike' extend='ShangPin.SPDM,ShangPin.SPMC,ShangPin.ZJF'></field>
                                <field name='ShangPin.byzd3' cp='equal'></field>
                                <field name='ShangPin.byzd4' cp='equal'></field>
                                <field name='ShangPin.byzd5' cp='equal'></field>
                                <field name='ShangPin.fjsx1' cp='equal'></field>
                                <field name='ShangPin.fjsx2' cp='equal'></field>
                                <field name='ShangPin.fjsx3' cp='equal'></field>
                                <field name='ShangPin.fjsx4' cp='equal'></field> 
                                <field name='ShangPin.fjsx5' cp='equal'></field>
                                <field name='ShangPin.fjsx6' cp='equal'></field>
                                <field name='SHANGPIN_A.ghsdm' cp='equal'></field>
                                </where>
                        </settings>";

                // The settings must be loaded before ToParamQuery is called, because the query is
                // built from them and from the request's route values.
                request.LoadSettingXmlString(optionStr);
                var query = request.ToParamQuery();

                var model = new ShangPinService();
                // The result is dynamic, and the loop below relies on it having a rows collection
                // whose items take new members such as Color, Size and MulImages.
                dynamic partlist = model.GetDynamicListWithPaging(query);

                // This makes three service calls per row, so a page of 20 products costs 60 extra
                // lookups after the paged query.
                foreach (dynamic item in partlist.rows)
                {
                    item.Color = model.GetGoodsColor2(item.SPDM);
                    item.Size = model.GetGoodsSize2(item.SPDM);
                    item.MulImages = model.GetMulImages(item.SPDM);
                    if (item.MulImages != null && item.MulImages.Count > 0)
                    {
                        // The row's PIC is replaced by the PIC of the last entry in the image
                        // list. For example, with three images, the one at index 2 is used. When
                        // the list is null or empty, the PIC read from ShangPin is kept.
                        item.PIC = item.MulImages[item.MulImages.Count - 1].PIC;
                    }
                }
                return GenRet.Success("商品列表", partlist);
            }

            /// <summary>
            /// 获取商品</br>
            /// 图片助手客户端专用
            /// </summary>
            /// <param name="request">路由参数包个goodsextend</param>
            /// <returns>GenRet</returns>
            public object GetOfImageAssistant(RequestWrapper request)
            {
                // This is a smaller column set than Get uses, with no WITH(NOLOCK) hints and only
                // goodsextend as a filter. The inner joins on FJSX1 to FJSX6 still drop products
                // that have no match in any of those tables.
                string optionStr = @"<settings defaultOrderBy='ShangPin.BYZD14 Desc'>
                            <select>
                                SPDM,SPMC,ZJF,
                                ShangPin.FJSX1,FJSX1.SXMC AS SXMC1,ShangPin.FJSX2,FJSX2.SXMC AS SXMC2,ShangPin.FJSX3,FJSX3.SXMC AS SXMC3,
                                ShangPin.FJSX4,FJSX4.SXMC AS SXMC4,ShangPin.FJSX5,FJSX5.SXMC AS SXMC5,ShangPin.FJSX6,FJSX6.SXMC AS SXMC6,
                                BZJJ,JJ1,JJ2,BZSJ,SJ1,SJ2,SJ3,SJ4,
                                PIC
                            </select>
                            <from>
                                ShangPin 
                                inner join FJSX1 on ShangPin.FJSX1 = FJSX1.SXDM 
                                inner join FJSX2 on ShangPin.FJSX2 = FJSX2.SXDM 
                                inner join FJSX3 on ShangPin.FJSX3 = FJSX3.SXDM 
                                inner join FJSX4 on ShangPin.FJSX4 = FJSX4.SXDM 
                                inner join FJSX5 on ShangPin.FJSX5 = FJSX5.SXDM 
                                inner join FJSX6 on ShangPin.FJSX6 = FJSX6.SXDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='goodsextend' cp='mullike' extend='ShangPin.SPDM,ShangPin.SPMC,ShangPin.ZJF'></field>
                            </where>
                        </settings>";

                request.LoadSettingXmlString(optionStr);
                var query = request.ToParamQuery();

                var model = new ShangPinService();
                dynamic partlist = model.GetDynamicListWithPaging(query);

                foreach (dynamic item in partlist.rows)
                {
                    item.Color = model.GetGoodsColor2(item.SPDM);
                    item.Size = model.GetGoodsSize2(item.SPDM);
                    item.MulImages = model.GetMulImages(item.SPDM);
                    if (item.MulImages != null && item.MulImages.Count > 0)
                    {
                        item.PIC = item.MulImages[item.MulImages.Count - 1].PIC;
                    }
                }
                return GenRet.Success("图片助手商品列表", partlist);
            }

            /// <summary>
            /// 商品下载
            /// </summary>
            /// <param name="request"></param>
            /// <returns></returns>
            public object GetDifference(RequestWrapper request)
            {
                // Rows are sorted by LastChanged ascending and filtered to those whose bigint
                // value is greater than the lasttimestamp request value. Each row returns that
                // same bigint as LastTimeStamp, so the last row of one page gives the value to
                // send for the next. ISNULL turns a null TZSY into '0'.
                string optionStr = @"<settings defaultOrderBy='A.LastChanged Asc'>
                            <select>
                                A.SPDM,A.SPMC,A.ZJF,A.DWMC,A.BYZD3,A.BYZD4,A.BYZD5,A.BYZD8,A.FJSX1,A.FJSX2,A.FJSX3,A.FJSX4,A.FJSX5,A.FJSX6,A.FJSX7,A.FJSX8,
                                A.FJSX9,A.FJSX10,A.FJSX11,A.FJSX12,A.FJSX13,A.FJSX14,A.FJSX15,A.FJSX16,
                                A.BZJJ,A.JJ1,A.JJ2,A.BZSJ,A.SJ1,A.SJ2,A.SJ3,A.SJ4,
                                A.PIC,A.SPTM,ISNULL(A.TZSY,'0') AS TZSY,
                                CAST(A.LastChanged AS BIGINT) AS LastTimeStamp,
                                B.GHSDM AS GHSDM
                            </select>
                            <from>
                                ShangPin A WITH(NOLOCK)
                                LEFT JOIN SHANGPIN_A B WITH(NOLOCK) ON A.SPDM = B.SPDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(A.LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";

                request.LoadSettingXmlString(optionStr);
                var query = request.ToParamQuery();

                var model = new ShangPinService();
                dynamic partlist = model.GetDynamicListWithPaging(query);

                // Unlike the other list endpoints, this one calls GetGoodsColor, GetGoodsSize and
                // GetGoodsPicFromMulImages. It sets no MulImages member on the row.
                foreach (dynamic item in partlist.rows)
                {
                    item.Color = model.GetGoodsColor(item.SPDM);
                    item.Size = model.GetGoodsSize(item.SPDM);
                    item.PIC = model.GetGoodsPicFromMulImages(item.SPDM);
                }
                return GenRet.Success("商品差异下载", partlist);
            }

            /// <summary>
            /// 获取一条商品信息
            /// </summary>
            /// <param name="request">路由参数包含goodsextend</param>
            /// <returns>GenRet</returns>
            public object GetSingle(RequestWrapper request)
            {
                // "top 1" is part of the select text, and the order-by is empty, so which row
                // comes back when several match is left to the database. The where block has no
                // fields; the only filter is the clause added by hand below.
                string optionStr = @"<settings defaultOrderBy=''>
                            <select>
                                top 1 SPDM,SPMC,ZJF,
                                ShangPin.FJSX1,FJSX1.SXMC AS SXMC1,ShangPin.FJSX2,FJSX2.SXMC AS SXMC2,ShangPin.FJSX3,FJSX3.SXMC AS SXMC3,
                                ShangPin.FJSX4,FJSX4.SXMC AS SXMC4,ShangPin.FJSX5,FJSX5.SXMC AS SXMC5,ShangPin.FJSX6,FJSX6.SXMC AS SXMC6,
                                BZJJ,JJ1,JJ2,BZSJ,SJ1,SJ2,SJ3,SJ4,
                                PIC
                            </select>
                            <from>
                                ShangPin 
                                inner join FJSX1 on ShangPin.FJSX1 = FJSX1.SXDM 
                                inner join FJSX2 on ShangPin.FJSX2 = FJSX2.SXDM 
                                inner join FJSX3 on ShangPin.FJSX3 = FJSX3.SXDM 
                                inner join FJSX4 on ShangPin.FJSX4 = FJSX4.SXDM 
                                inner join FJSX5 on ShangPin.FJSX5 = FJSX5.SXDM 
                                inner join FJSX6 on ShangPin.FJSX6 = FJSX6.SXDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                            </where>
                        </settings>";

                request.LoadSettingXmlString(optionStr);
                var query = request.ToParamQuery();
                // When goodsextend is absent or empty, no filter is added, and the query returns
                // the first joined product of any kind.
                if (!ValidateHelper.IsNull(request["goodsextend"]))
                {
                    // The value must equal SPDM or ZJF exactly, not match a pattern. Single quotes
                    // are doubled before the value is placed in the SQL text, so A'B becomes
                    // 'A''B'.
                    string clause = string.Format("(ShangPin.SPDM = '{0}' OR ShangPin.ZJF = '{0}')", request["goodsextend"].Replace("'", "''"));
                    // The callback ignores its argument and returns the fixed clause, which is
                    // ANDed onto the query's other conditions.
                    query.AndWhere(string.Empty, string.Empty, (data) => { return clause; });
                }

                var model = new ShangPinService();
                dynamic item = model.GetDynamic(query);
                // When nothing matches, the enrichment is skipped and GenRet.Success is returned
                // with a null item.
                if (item != null)
                {
                    item.Color = model.GetGoodsColor2(item.SPDM);
                    item.Size = model.GetGoodsSize2(item.SPDM);
                    item.MulImages = model.GetMulImages(item.SPDM);
                    if (item.MulImages != null && item.MulImages.Count > 0)
                    {
                        item.PIC = item.MulImages[item.MulImages.Count - 1].PIC;
                    }
                }

                return GenRet.Success("单条商品", item);
            }

            /// <summary>
            /// 编辑
            /// </summary>
            /// <param name="request">请求体参数JSON格式</param>
            /// <returns>GenRet</returns>
            public object Edit(object request)
            {
                // If the body is not a JObject, the as cast gives null, and that null is what the
                // service receives.
                return new ShangPinService().Edit(request as JObject);
            }

            /// <summary>
            /// 判断SPMC是否被使用
            /// </summary>
            /// <param name="requst">请求体参数JSON格式</param>
            /// <returns>GenRet</returns>
            public object VerifySPMC(object requst)
            {
                // The same as cast applies: a body that is not a JSON object reaches
                // VerifyUniqueForSPMC as null.
                return new ShangPinService().VerifyUniqueForSPMC(requst as JObject);
            }

            /// <summary>
            /// 商品图片上传</br>
            /// 约束：用法是先上传图片，然后再编辑商品资料
            /// </summary>
            /// <param name="request">路由参数包含spdm,uploadflag</param>
            /// <returns>GenRet</returns>
            [HttpPost]
            public object UploadImg(RequestWrapper request)
            {
                // Item1 is false when spdm or uploadflag is missing, and Item2 then holds the
                // message returned to the client.
                var t = this.CheckParameterForPostSinglePicture(request);
                if (!t.Item1)
                    return GenRet.Error(t.Item2);

                try
                {
                    var spdm = request["spdm"];
                    var uploadflag = request["uploadflag"]; //apple,ie,variable   apple,针对苹果平板 uploadflag

                    //接收
                    if (HttpContext.Current.Request.Files.Count > 0)
                    {
                        // Only the first posted file is handled; any others in the request are
                        // ignored.
                        var file = HttpContext.Current.Request.Files[0];

                        var folderForAll = HttpContext.Current.Server.MapPath("~/GoodsImages/");
                        if (!Directory.Exists(folderForAll))
                            Directory.CreateDirectory(folderForAll);

                        // Path.Combine returns spdm unchanged when spdm is a rooted path, and ".."
                        // segments can leave the root. The check below rejects both cases before
                        // any folder is created.
                        var folder = Path.Combine(folderForAll, spdm);
                        if (!IsUnderFolder(folderForAll, folder))
                            return GenRet.Error("对不起,参数spdm无效");
                        if (!Directory.Exists(folder))
                            Directory.CreateDirectory(folder);

                        // The client's file name is joined to the product folder, so a second
                        // upload with the same name saves to the same path.
                        var saveForOrigin = Path.Combine(folder, file.FileName);
                        if (!IsUnderFolder(folder, saveForOrigin))
                            return GenRet.Error("对不起,文件名无效");
                        HttpContext.Current.Request.Files[0].SaveAs(saveForOrigin);

                        // Resizing and renaming run only after SaveAs has written the original,
                        // because both work from the saved file name under the product's folder.
                        ImageUtil.ResizeImage(spdm, file.FileName);
                        this.ModifyPicName(spdm, file.FileName);

                        ImageUtil.CopyImageTo3000J(saveForOrigin, file.FileName);
                    }
                    else
                    {
                        // With no file posted, PIC is cleared to an empty string, and
                        // DeleteFromImageFolder is called with an empty picture name.
                        this.ModifyPicName(spdm);
                        ImageUtil.DeleteFromImageFolder(spdm, "");
                    }
                }
                catch (System.Exception e)
                {
                    // Any failure after validation is logged and its message returned. Steps
                    // already done before the failure, such as a saved file, are not undone.
                    LogUtil.Error(e);
                    return GenRet.Error(e.Message);
                }

                return GenRet.Success("上传成功");
            }

            /// <summary>
            /// Sets ShangPin.PIC to picName for the row whose SPDM matches. The default empty
            /// string clears the column. It returns the number of rows updated, which is 0 when
            /// spdm matches no product.
            /// </summary>
            private int ModifyPicName(string spdm, string picName = "")
            {
                var param = ParamUpdate.Instance()
                    .Update("ShangPin")
                    .Column("PIC", picName)
                    .AndWhere("SPDM", spdm);
                var rows = new ShangPinService().Update(param);

                return rows;
            }

            /// <summary>
            /// Writes the current time, formatted yyyy-MM-dd HH:mm:ss, into ShangPin.BYZD15 for the
            /// given SPDM. It returns the number of rows updated.
            /// </summary>
            private int ModifyTime(string spdm)
            {
                var param = ParamUpdate.Instance()
                    .Update("ShangPin")
                    .Column("BYZD15", GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"))
                    .AndWhere("SPDM", spdm);
                var rows = new ShangPinService().Update(param);

                return rows;
            }

            /// <summary>
            /// 商品图片上传</br>
            /// 约束：用法是新建商品资料，成功，然后上传图片
            /// </summary>
            /// <param name="request">路由参数包含spdm,uploadflag,usercode</param>
            /// <returns>GenRet</returns>
            [HttpPost]
            public object UploadMultipleImg(RequestWrapper request)
            {
                // Besides spdm and uploadflag, this endpoint also requires usercode.
                var t = this.CheckParameterForUploadMultipleImg(request);
                if (!t.Item1)
                    return GenRet.Error(t.Item2);

                try
                {
                    var spdm = request["spdm"];
                    var uploadflag = request["uploadflag"]; //apple,ie,variable   apple,针对苹果平板 uploadflag

                    // With zero files, the endpoint reports success without creating folders or
                    // calling ModifyTime.
                    int photoNumber = HttpContext.Current.Request.Files.Count;
                    if (photoNumber < 1)
                        return GenRet.Success("上传成功");

                    var folderForAll = HttpContext.Current.Server.MapPath("~/GoodsImages/");
                    if (!Directory.Exists(folderForAll))
                        Directory.CreateDirectory(folderForAll);

                    var folder = Path.Combine(folderForAll, spdm);
                    if (!IsUnderFolder(folderForAll, folder))
                        return GenRet.Error("对不起,参数spdm无效");
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    // Each file goes through the same steps in order: save, resize, copy, record
                    // with EditMulImages, then watermark if requested. If a later file name fails
                    // the path check, the method returns an error. Files handled before it stay
                    // saved and recorded, and ModifyTime is not called.
                    for (int i = 0; i < photoNumber; i++)
                    {
                        //获得相关信息
                        HttpPostedFile postedPhoto = HttpContext.Current.Request.Files[i];

                        //保存到硬盘以后
                        var saveForOrigin = Path.Combine(folder, postedPhoto.FileName);
                        // A file name containing ".." or a rooted path would resolve outside the
                        // product folder. Such a name stops the whole request here.
                        if (!IsUnderFolder(folder, saveForOrigin))
                            return GenRet.Error("对不起,文件名无效");
                        HttpContext.Current.Request.Files[i].SaveAs(saveForOrigin);

                        //Turn
                        ImageUtil.ResizeImage(spdm, postedPhoto.FileName);
                        ImageUtil.CopyImageTo3000J(saveForOrigin, postedPhoto.FileName);

                        //Insert into Table
                        ShangPinService model = new ShangPinService();
                        // The whole request is passed along with the file name, so the service can
                        // read spdm, usercode and other route values from it.
                        model.EditMulImages(request, postedPhoto.FileName);

                        //Watermark
                        if (!ValidateHelper.IsNull(request["watermark"])
                            && request["watermark"].Equals(WATERMARK.USE_WATERMARK))
                        {
                            // The watermark is added only when the watermark value is exactly "1"
                            // (ordinal comparison), and it runs after the resize and copy for that
                            // file. Its text is 款号: followed by the spdm.
                            ImageUtil.CreateWatermark(spdm, postedPhoto.FileName, string.Format("款号:{0}", spdm));
                        }
                    }

                    // Reached only when every file was saved without an early return or exception.
                    this.ModifyTime(spdm);
                }
                catch (System.Exception e)
                {
                    LogUtil.Error(e);
                    return GenRet.Error(e.Message);
                }

                return GenRet.Success("上传成功");
            }

            /// <summary>
            /// 1.移除PIC<br />
            /// 2.移除高清图
            /// </summary>
            /// <param name="request">json 形式的post body,必须包含spdm,pic属性</param>
            /// <returns></returns>
            public object EditDeleteMulImages(object request)
            {
                // The body must be a JSON object with non-empty spdm and pic. The validator reads
                // both with Value<string>.
                Tuple<bool, string> t = this.CheckParameterForEditDeleteMulImages(request as JObject);
                if (!t.Item1)
                    return GenRet.Error(t.Item2);

                // The database record is removed first. Files are deleted only after the service
                // reports at least one updated row.
                var updated = new ShangPinService().EditDeleteMulImages(request as JObject);

                // When nothing was updated, the response still goes through GenRet.Success, with a
                // message saying the delete failed. No files are removed and the time is not
                // changed.
                if (updated < 1)
                    return GenRet.Success("删除失败");

                //从文件夹上删除
                var o = request as JObject;
                // The same spdm and pic values that were checked and sent to the service pick the
                // files to delete.
                ImageUtil.DeleteFromImageFolder(o.Value<string>("spdm"), o.Value<string>("pic"));

                //修改时间让客户端知道下载
                this.ModifyTime(o.Value<string>("spdm"));
                return GenRet.Success("删除成功");
            }

            /// <summary>
            /// Returns true only when path resolves to a location strictly inside root. Both paths
            /// are made absolute with Path.GetFullPath, which resolves ".." segments.
            /// </summary>
            private static bool IsUnderFolder(string root, string path)
            {
                // Trailing separators are trimmed and exactly one is added back. Without that, a
                // root of C:\x\GoodsImages would also accept C:\x\GoodsImagesOld\a. A path equal
                // to the root itself, for example spdm ".", lacks the trailing separator and is
                // rejected.
                var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The prefix test ignores case, so paths that differ from the root only in letter
                // case still count as inside it.
                return Path.GetFullPath(path).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The checks run in order and stop at the first failure, so when both parameters are
            /// missing only the spdm message is returned. string.IsNullOrEmpty treats a missing
            /// route value and an empty one alike.
            /// </summary>
            private Tuple<bool, string> CheckParameterForPostSinglePicture(RequestWrapper request)
            {
                if (string.IsNullOrEmpty(request["spdm"]))
                    return Tuple.Create(false, "对不起,缺少参数spdm");
                if (string.IsNullOrEmpty(request["uploadflag"]))
                    return Tuple.Create(false, "对不起,缺少参数uploadflag");
                return Tuple.Create(true, "");
            }

            /// <summary>
            /// Same order of checks as for single uploads, with usercode checked last.
            /// </summary>
            private Tuple<bool, string> CheckParameterForUploadMultipleImg(RequestWrapper request)
            {
                if (string.IsNullOrEmpty(request["spdm"]))
                    return Tuple.Create(false, "对不起,缺少参数spdm");
                if (string.IsNullOrEmpty(request["uploadflag"]))
                    return Tuple.Create(false, "对不起,缺少参数uploadflag");
                if (string.IsNullOrEmpty(request["usercode"]))
                    return Tuple.Create(false, "对不起,缺少参数usercode");
                return Tuple.Create(true, "");
            }

            /// <summary>
            /// data must not be null, since Value&lt;string&gt; is called on it directly. A key
            /// that is missing reads as null and fails the empty check.
            /// </summary>
            private Tuple<bool, string> CheckParameterForEditDeleteMulImages(JObject data)
            {
                string spdm = data.Value<string>("spdm");
                string pic = data.Value<string>("pic");
                if (string.IsNullOrEmpty(spdm))
                    return Tuple.Create(false, "对不起,缺少参数spdm");
                if (string.IsNullOrEmpty(pic))
                    return Tuple.Create(false, "对不起,缺少参数pic");
                return Tuple.Create(true, "");
            }
        }

        /// <summary>
        /// Holds the value that the watermark request parameter must equal for UploadMultipleImg to
        /// watermark each file.
        /// </summary>
        class WATERMARK
        {
            /// <summary>
            /// Compared with request["watermark"] using string Equals. Any other non-empty value,
            /// such as "true", disables the watermark.
            /// </summary>
            public const string USE_WATERMARK = "1";
        }
    }
