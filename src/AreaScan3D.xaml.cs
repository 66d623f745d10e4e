/*
 * Loads one area-scan data set from the folder in DataPath and shows it as a textured 3D slab in
 * the scene container model3D. Setting DataPath to a non-empty value clears the scene and calls
 * Render, which derives the file paths. LoadData then reads 64 B-scan images and two
 * layer-boundary files per scan, builds cross-section images across the scans, and builds an
 * averaged, contrast-stretched image below the second boundary. InitModel3D turns the boundaries
 * into two 64 × 512 vertex surfaces and closes the sides with strips textured by the first and
 * last B-scans and cross-sections. All data passes through instance fields, so LoadData must run
 * before InitModel3D.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.IO;
using System.Runtime.InteropServices;

namespace AreaScanScene
{
    /// <summary>
    /// AreaScan3D.xaml 的交互逻辑
    /// </summary>
    public partial class AreaScan3D : UserControl
    {
        /// <summary>
        /// Registered with a change callback, so each new DataPath value triggers a full reload and
        /// redraw; with no default given, the control stays empty until it is set.
        /// </summary>
        public static readonly DependencyProperty DataPathProperty =
            DependencyProperty.Register("DataPath", typeof(string), typeof(AreaScan3D), new FrameworkPropertyMetadata(propertyChangedCallback));

        public string DataPath
        {
            get { return (string)GetValue(DataPathProperty); }
            set { SetValue(DataPathProperty, value); }
        }

        /// <summary>
        /// Runs on each change of DataPath. A null or empty value leaves the current scene as it
        /// is. Otherwise the scene is cleared first, so the models Render adds replace the previous
        /// ones instead of stacking on them.
        /// </summary>
        private static void propertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AreaScan3D temp = d as AreaScan3D;
            if (!string.IsNullOrEmpty(temp.DataPath))
            {
                temp.model3D.Children.Clear();
                temp.Render();
            }
        }

        // AreaScan  
        string[][] layerFilePath = new string[64][];
        /// <summary>
        /// Boundary rows read from the NNN00.dat files, one array of iImageWidth values per B-scan;
        /// each value is used as a row index into a 768-row B-scan.
        /// </summary>
        double[][] linePointArry1Manual = new double[64][];
        /// <summary>
        /// Same for the NNN01.dat files, with 80 rows added to every value read; positions a file
        /// does not fill stay 0, without that shift.
        /// </summary>
        double[][] linePointArry2Manual = new double[64][];
        /// <summary>
        /// Scene heights for the first boundary: Y = 20 - row * 40 / 768, so row 0 maps to 20, row
        /// 384 to 0 and row 768 to -20, putting deeper rows lower in the scene.
        /// </summary>
        double[][] linePoint = new double[64][];
        double[][] linePoint2 = new double[64][];

        /// <summary>
        /// 8-bit BMP of the averaged lower-layer image: 1078 prefix bytes plus 64 × 512 = 32768
        /// pixel bytes, 33846 in all.
        /// </summary>
        byte[] secondlayerBuff = new byte[33846];
        /// <summary>
        /// Receives the prefix and the stretched, row-flipped copy made by norEnface; this becomes
        /// the texture of the lower surface.
        /// </summary>
        byte[] tmpSecondEnfacebuff = new byte[33846];
        /// <summary>
        /// One average per scan and column, stored row-major with 512 bytes per scan.
        /// </summary>
        byte[] secondlayerData = new byte[32768];

        /// <summary>
        /// Rows per B-scan; also the divisor that maps boundary rows to heights and texture
        /// coordinates.
        /// </summary>
        readonly int realHeight = 768;
        /// <summary>
        /// Columns per B-scan; the surface grid has this many vertices across.
        /// </summary>
        readonly int iImageWidth = 512;

        string layerdir = string.Empty;
        string BScandir = string.Empty;
        string partialName = string.Empty;
        string enfaceImagePath = string.Empty;
        /// <summary>
        /// 1078 bytes is an 8-bit BMP prefix: 14-byte file header, 40-byte info header and a
        /// 256-entry palette of 4 bytes each.
        /// </summary>
        byte[] bmpHeader = new byte[1078];

        /// <summary>
        /// Each B-scan file is read whole, prefix included, so it can be decoded directly as a
        /// bitmap for the end walls.
        /// </summary>
        byte[][] BScanOriBuff = new byte[64][];
        /// <summary>
        /// Pixel part of each B-scan, 768 rows of 512 bytes, indexed as row * 512 + column.
        /// </summary>
        byte[][] BScanOriData = new byte[64][];
        byte[][] BScanProcBuff = new byte[64][];
        byte[][] BScanProcData = new byte[64][];

        /// <summary>
        /// One cross-section per column: a 64-wide, 768-tall BMP whose column j comes from B-scan
        /// j.
        /// </summary>
        byte[][] CScanOriBuff = new byte[512][];
        byte[][] CScanOriData = new byte[512][];

        /// <summary>
        /// Boundary rows transposed so each column index holds its 64 values across the scans, for
        /// the side walls.
        /// </summary>
        double[][] ClinePointArry1Manual = new double[512][];
        double[][] ClinePointArry2Manual = new double[512][];
        /// <summary>
        /// Heights for the transposed rows, using the same 20 - row * 40 / 768 mapping.
        /// </summary>
        double[][] ClinePoint = new double[512][];
        double[][] ClinePoint2 = new double[512][];

        public AreaScan3D()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Derives every input path from DataPath, then loads the data and builds the scene.
        /// partialName is the text after the last backslash. For a folder ending in scan7, the
        /// enface image is scan7\scan7.bmp and the B-scans are scan7.000 to scan7.063. A trailing
        /// backslash leaves partialName empty.
        /// </summary>
        private void Render()
        {
            layerdir = Path.Combine(DataPath, @"LayerInfo");
            BScandir = DataPath;
            partialName = DataPath.Substring(DataPath.LastIndexOf('\\') + 1);
            enfaceImagePath = Path.Combine(DataPath, partialName + ".bmp");

            // LoadData fills every field that InitModel3D reads, so the order matters.
            LoadData();
            InitModel3D();
        }

        /// <summary>
        /// Reallocates all per-scan arrays on each call, so no values carry over from an earlier
        /// data set. A missing file makes the reader or stream constructor throw, which ends the
        /// load before InitModel3D runs, leaving the already-cleared scene empty.
        /// </summary>
        private void LoadData()
        {
            for (int i = 0; i < 64; i++)
            {
                // Four paths per scan: two boundary files and two fp files.
                layerFilePath[i] = new string[4];
                linePointArry1Manual[i] = new double[iImageWidth];
                linePointArry2Manual[i] = new double[iImageWidth];

                // Each B-scan buffer holds the 1078-byte prefix plus 512 × 768 = 393216 pixels.
                BScanOriBuff[i] = new byte[(iImageWidth * realHeight) + 1078];
                BScanOriData[i] = new byte[iImageWidth * realHeight];

                BScanProcBuff[i] = new byte[(iImageWidth * realHeight) + 1078];
                BScanProcData[i] = new byte[iImageWidth * realHeight];

            }

            for (int i = 0; i < iImageWidth; i++)
            {
                // Cross-sections are 64 columns by 768 rows, plus the same prefix.
                CScanOriBuff[i] = new byte[(64 * realHeight) + 1078];
                CScanOriData[i] = new byte[64 * realHeight];

                ClinePointArry1Manual[i] = new double[64];
                ClinePointArry2Manual[i] = new double[64];
            }

            for (int i = 0; i < layerFilePath.Length; i++)
            {
                // Index 7 gives 00700.dat, 00701.dat, 007fp00.dat and 007fp01.dat.
                layerFilePath[i][0] = Path.Combine(layerdir, i.ToString("000") + "00.dat");
                layerFilePath[i][1] = Path.Combine(layerdir, i.ToString("000") + "01.dat");
                layerFilePath[i][2] = Path.Combine(layerdir, i.ToString("000") + "fp00.dat");
                layerFilePath[i][3] = Path.Combine(layerdir, i.ToString("000") + "fp01.dat");
            }

            // Added to every second-boundary value read below, moving that boundary 80 rows
            // deeper.
            byte iFullRangeShift = 80;  //FullRangeShift
            for (int i = 0; i < 64; i++)
            {
                using (StreamReader reader = new StreamReader(layerFilePath[i][0]))
                {
                    // Values are comma-separated. Empty entries are dropped, and each value is
                    // parsed with the current culture. A file must hold at most iImageWidth values
                    // to fit the row array.
                    string[] arr = reader.ReadToEnd().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int j = 0; j < arr.Length; j++)
                    {
                        linePointArry1Manual[i][j] = Convert.ToSingle(arr[j]);
                    }
                }

                using (StreamReader reader = new StreamReader(layerFilePath[i][1]))
                {
                    string[] arr = reader.ReadToEnd().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int j = 0; j < arr.Length; j++)
                    {
                        linePointArry2Manual[i][j] = Convert.ToSingle(arr[j]) + iFullRangeShift;
                    }
                }
            }

            for (int i = 0; i < 64; i++)
            {
                linePoint[i] = new double[iImageWidth];
                for (int j = 0; j < iImageWidth; j++)
                {
                    //取反
                    linePoint[i][j] = 20 - (linePointArry1Manual[i][j] * 40f / realHeight);
                }
            }

            for (int i = 0; i < 64; i++)
            {
                linePoint2[i] = new double[iImageWidth];
                for (int j = 0; j < iImageWidth; j++)
                {
                    //取反
                    linePoint2[i][j] = 20 - (linePointArry2Manual[i][j] * 40f / realHeight);
                }
            }

            // Prefix for a 768-row, 512-column image; it is also copied into each processed
            // buffer.
            bmpHeadAcq(bmpHeader, realHeight, iImageWidth);

            for (int i = 0; i < 64; i++)
            {
                // B-scan i is named partialName plus a three-digit extension, such as .007. Each
                // read asks for the prefix plus 512 × 768 pixel bytes.
                FileStream fs = new FileStream(Path.Combine(BScandir, partialName + "." + i.ToString("000")), FileMode.Open, FileAccess.Read);
                fs.Read(BScanOriBuff[i], 0, (realHeight * iImageWidth) + 1078);
                fs.Close();
                // Drops the 1078-byte prefix, so pixel (row, column) sits at row * 512 + column.
                Buffer.BlockCopy(BScanOriBuff[i], 1078, BScanOriData[i], 0, realHeight * iImageWidth);
                Buffer.BlockCopy(bmpHeader, 0, BScanProcBuff[i], 0, 1078);
            }

            //CScan
            for (int i = 0; i < iImageWidth; i++)
            {
                for (int j = 0; j < 64; j++)
                {
                    for (int z = 0; z < realHeight; z++)
                    {
                        // Reslices the stack: cross-section i has one row per B-scan row z and one
                        // column per scan j. For i = 5, j = 2 and z = 10, it takes byte 10 * 512 +
                        // 5 of B-scan 2 and stores it at 10 * 64 + 2.
                        CScanOriData[i][64 * z + j] = BScanOriData[j][iImageWidth * z + i];
                    }
                }
            }

            for (int i = 0; i < iImageWidth; i++)
            {
                for (int j = 0; j < 64; j++)
                {
                    // Transposes the boundary rows, so ClinePointArry1Manual[x][scan] equals
                    // linePointArry1Manual[scan][x].
                    ClinePointArry1Manual[i][j] = linePointArry1Manual[j][i];
                    ClinePointArry2Manual[i][j] = linePointArry2Manual[j][i];
                }
            }

            for (int i = 0; i < iImageWidth; i++)
            {
                ClinePoint[i] = new double[64];
                for (int j = 0; j < 64; j++)
                {
                    ClinePoint[i][j] = 20 - (ClinePointArry1Manual[i][j] * 40f / realHeight);
                }
            }

            for (int i = 0; i < iImageWidth; i++)
            {
                ClinePoint2[i] = new double[64];
                for (int j = 0; j < 64; j++)
                {
                    ClinePoint2[i][j] = 20 - (ClinePointArry2Manual[i][j] * 40f / realHeight);
                }
            }

            byte[] tem = new byte[1078];
            // The cross-section prefix describes 768 rows by 64 columns, matching CScanOriData.
            bmpHeadAcq(tem, realHeight, 64);
            for (int i = 0; i < iImageWidth; i++)
            {
                Buffer.BlockCopy(tem, 0, CScanOriBuff[i], 0, tem.Length);
                // Places the pixels after the prefix, so each buffer is a complete BMP for
                // ByteArrayToBitmapImage.
                Buffer.BlockCopy(CScanOriData[i], 0, CScanOriBuff[i], 1078, CScanOriData[i].Length);
            }

            byte[] enfaceheadTmp = new byte[1078];//second layer
            // Prefix for the 64-row, 512-column lower-layer image.
            bmpHeadAcq(enfaceheadTmp, 64, iImageWidth);
            Buffer.BlockCopy(enfaceheadTmp, 0, secondlayerBuff, 0, enfaceheadTmp.Length);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < iImageWidth; x++)
                {
                    double tmp = 0;
                    // Averages one B-scan column from the second boundary row down to the last
                    // row. A boundary at row 700 sums rows 700 to 767 and divides by 68.
                    for (int i = (int)linePointArry2Manual[y][x]; i < realHeight; i++)
                    {
                        tmp = tmp + BScanOriData[y][i * iImageWidth + x];
                    }
                    secondlayerData[y * iImageWidth + x] = (byte)(tmp / (realHeight - (int)linePointArry2Manual[y][x]));
                }
            }

            //secondlayerBuff = enfaceheadTmp + secondlayerData
            Buffer.BlockCopy(secondlayerData, 0, secondlayerBuff, 1078, secondlayerData.Length);
            Buffer.BlockCopy(enfaceheadTmp, 0, tmpSecondEnfacebuff, 0, enfaceheadTmp.Length);
            // Writes the stretched image into tmpSecondEnfacebuff; this call also changes the
            // pixels of secondlayerBuff in place.
            norEnface(secondlayerBuff, tmpSecondEnfacebuff, 64, iImageWidth, 1078);
        }

        /// <summary>
        /// Builds the upper surface as a 64 × 512 grid, one vertex per scan and column, with
        /// heights taken from linePoint. X runs from about +20 at column 0 to -20 at column 511 (dX
        /// ≈ 0.0783, and column 0 gives 255.5 × dX). Z runs from -20 at scan 0 to +20 at scan 63
        /// (31.5 × 40/63). The texture coordinate is (1 - x/511, z/63), so column 0 samples the
        /// right edge of the enface image. Vertex index is z * 512 + x.
        /// </summary>
        private MeshGeometry3D GenerateSurface()
        {
            MeshGeometry3D surface = new MeshGeometry3D();
            Point3D orig = new Point3D(0, 0, 0);

            double dX = 40.0 / (iImageWidth - 1);

            double dAgl = 40.0 / 63;

            for (int z = 0; z < 64; z++)
            {
                double Z = dAgl * (0.5 + z - 32);
                for (int x = 0; x < iImageWidth; x++)
                {
                    double X = dX * (0.5 + (iImageWidth / 2 - 1) - x); //CScan反转

                    double Y = linePoint[z][x];
                    Vector3D vec = new Vector3D(X, Y, Z);
                    // The normal is the vertex's own position vector, pointing away from the scene
                    // origin.
                    surface.Normals.Add(vec);
                    surface.Positions.Add(vec + orig);
                    surface.TextureCoordinates.Add(new Point(1.0 - 1.0 * x / (iImageWidth - 1), 1.0 * z / (64 - 1)));
                }
            }

            for (int z = 0; z < 63; z++)
            {
                for (int x = 0; x < iImageWidth - 1; x++)
                {
                    // Each cell becomes (z, x), (z, x+1), (z+1, x+1) and then (z, x), (z+1, x+1),
                    // (z+1, x). That splits it along one diagonal, giving 63 × 511 × 2 = 64386
                    // triangles, and the winding decides the front face.
                    surface.TriangleIndices.Add(z * iImageWidth + x);
                    surface.TriangleIndices.Add(z * iImageWidth + x + 1);
                    surface.TriangleIndices.Add((z + 1) * iImageWidth + x + 1);

                    surface.TriangleIndices.Add(z * iImageWidth + x);
                    surface.TriangleIndices.Add((z + 1) * iImageWidth + x + 1);
                    surface.TriangleIndices.Add((z + 1) * iImageWidth + x);
                }
            }

            return surface;
        }

        /// <summary>
        /// Uses the same grid as GenerateSurface, but takes heights from linePoint2 and winds each
        /// triangle the other way, so its front faces the opposite direction from the upper
        /// surface's. Both surfaces also set BackMaterial, so both sides are drawn.
        /// </summary>
        private MeshGeometry3D GenerateSecondSurface()
        {
            MeshGeometry3D surface = new MeshGeometry3D();
            Point3D orig = new Point3D(0, 0, 0);

            double dX = 40.0 / (iImageWidth - 1);

            double dAgl = 40.0 / 63;

            for (int z = 0; z < 64; z++)
            {
                double Z = dAgl * (0.5 + z - 32);
                for (int x = 0; x < iImageWidth; x++)
                {
                    double X = dX * (0.5 + (iImageWidth / 2 - 1) - x);  //CScan反转

                    double Y = linePoint2[z][x];
                    Vector3D vec = new Vector3D(X, Y, Z);
                    surface.Normals.Add(vec);
                    surface.Positions.Add(vec + orig);
                    surface.TextureCoordinates.Add(new Point(1.0 - 1.0 * x / (iImageWidth - 1), 1.0 * z / (64 - 1)));
                }
            }

            for (int z = 0; z < 63; z++)
            {
                for (int x = 0; x < iImageWidth - 1; x++)
                {
                    surface.TriangleIndices.Add(z * iImageWidth + x);
                    surface.TriangleIndices.Add((z + 1) * iImageWidth + x + 1);
                    surface.TriangleIndices.Add(z * iImageWidth + x + 1);

                    surface.TriangleIndices.Add(z * iImageWidth + x);
                    surface.TriangleIndices.Add((z + 1) * iImageWidth + x);
                    surface.TriangleIndices.Add((z + 1) * iImageWidth + x + 1);

                }
            }

            return surface;
        }

        /// <summary>
        /// Turns a bottom-up 8-bit BMP held in memory into a Gray8 bitmap shown right side up. The
        /// palette is not read, so pixel values are shown directly as gray levels.
        /// </summary>
        private WriteableBitmap CreateGray8ImageFromByte(byte[] buff)
        {
            byte[] data = new byte[buff.Length - 1078];
            Buffer.BlockCopy(buff, 1078, data, 0, data.Length);

            // Width comes from the two low bytes of the little-endian field at offset 18: bytes
            // 0x00 and 0x02 form the hex string 0200, which is 512. Height is read the same way
            // from offset 22. Sizes of 65536 or more would lose their high bytes.
            int width = Convert.ToInt32(buff[19].ToString("X2") + buff[18].ToString("X2"), 16);
            int height = Convert.ToInt32(buff[23].ToString("X2") + buff[22].ToString("X2"), 16);
            WriteableBitmap wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray8, null);
            // The row loop reads stride bytes starting at row (height - 1) * width, so the data
            // must reach that far. For Gray8 at width 512 the stride is 512, so a 64 × 512 image
            // needs 32768 bytes.
            if ((long)(height - 1) * width + wb.BackBufferStride > data.Length)
            {
                throw new InvalidDataException("Image data is shorter than the size given in its header.");
            }
            wb.Lock();

            Marshal.Copy(data, 0, wb.BackBuffer, (int)Math.Min(data.Length, (long)height * wb.BackBufferStride));
            long stride = wb.BackBufferStride;
            unsafe
            {
                fixed (byte* pRead = data)
                {
                    // BMP rows run bottom to top. The first source row therefore goes to the last
                    // back-buffer row, and each later row moves up one stride while the source
                    // advances by width.
                    byte* pWrite = (byte*)wb.BackBuffer + (height - 1) * stride;
                    byte* tRead = pRead;
                    for (int i = 0; i < height; i++)
                    {
                        memcpy(pWrite, tRead, (int)stride);
                        pWrite = pWrite - stride;
                        tRead = tRead + width;
                    }
                }
            }
            // Marks the whole image as changed before unlocking, so WPF redraws it.
            wb.AddDirtyRect(new Int32Rect(0, 0, width, height));
            wb.Unlock();
            return wb;
        }

        /// <summary>
        /// Adds six models to model3D. These are the upper surface, textured with the enface image
        /// read from disk; the lower surface, textured with the stretched average image; and four
        /// wall strips between the two boundaries at the scene's edges. Each wall holds two rows of
        /// vertices, upper boundary first, joined by two triangles per step.
        /// </summary>
        private void InitModel3D()
        {
            #region 初始化三维立体场景

            #region 建立内表面面状模型
            // 面第一个用Enface图案
            ModelUIElement3D modelPlane = new ModelUIElement3D();
            GeometryModel3D mGeometry = new GeometryModel3D();
            DiffuseMaterial dfMaterial = new DiffuseMaterial();

            ///// 
            ///// Enface Read 
            ///// 
            byte[] enfaceBuff;
            // The file is read whole, prefix included, because CreateGray8ImageFromByte takes the
            // size from the prefix and the pixels from offset 1078.
            using (FileStream fsSource = File.OpenRead(enfaceImagePath))
            {
                enfaceBuff = new byte[fsSource.Length];
                fsSource.Read(enfaceBuff, 0, enfaceBuff.Length);
            }
            ImageBrush enfaceBrush = new ImageBrush(CreateGray8ImageFromByte(enfaceBuff));
            dfMaterial.Brush = enfaceBrush;
            mGeometry.Material = dfMaterial;
            mGeometry.BackMaterial = dfMaterial;

            // 添加面模型到场景  
            MeshGeometry3D mg = GenerateSurface();
            // Freezing makes the mesh immutable, so WPF need not track changes to it.
            mg.Freeze();
            mGeometry.Geometry = mg;
            modelPlane.Model = mGeometry;
            model3D.Children.Add(modelPlane);

            #endregion

            #region 下表面
            ModelUIElement3D modelPlane2 = new ModelUIElement3D();
            GeometryModel3D mGeometry2 = new GeometryModel3D();
            DiffuseMaterial dfMaterial2 = new DiffuseMaterial();
            // The lower surface uses the stretched, flipped average image.
            ImageBrush secondEnfaceBrush = new ImageBrush(CreateGray8ImageFromByte(tmpSecondEnfacebuff));
            dfMaterial2.Brush = secondEnfaceBrush;
            mGeometry2.Material = dfMaterial2;
            mGeometry2.BackMaterial = dfMaterial2;

            // 添加面模型到场景  
            MeshGeometry3D mg2 = GenerateSecondSurface();
            mg2.Freeze();
            mGeometry2.Geometry = mg2;
            modelPlane2.Model = mGeometry2;
            model3D.Children.Add(modelPlane2);
            #endregion

            #region 添加闭合图形
            Point3D orig = new Point3D(0, 0, 0);
            ModelUIElement3D model = new ModelUIElement3D();
            GeometryModel3D surface = new GeometryModel3D();
            MeshGeometry3D mesh = new MeshGeometry3D();
            DiffuseMaterial material = new DiffuseMaterial();

            // The wall at Z = +20 (scan 63) is textured with that B-scan, decoded from its file
            // bytes.
            ImageBrush image = new ImageBrush(ByteArrayToBitmapImage(BScanOriBuff[63]));
            material.Brush = image;
            surface.Material = material;

            surface.BackMaterial = material;


            double dX = 40.0 / (iImageWidth - 1);
            double dAgl = 40.0 / 63;
            // 31.5 × 40/63 = 20, the same Z as grid row 63 of the surfaces, so the wall meets
            // their edge.
            double Z = dAgl * 31.5;
            for (int x = 0; x < iImageWidth; x++)
            {
                double X = dX * (0.5 + (iImageWidth / 2 - 1) - x);

                double Y = linePoint[63][x];
                Vector3D vec = new Vector3D(X, Y, Z);
                mesh.Normals.Add(vec);
                mesh.Positions.Add(vec + orig);
                // v is the boundary row divided by 768, so a boundary at row 384 samples halfway
                // down the B-scan image.
                mesh.TextureCoordinates.Add(new Point(1.0 - 1.0 * x / (iImageWidth - 1), linePointArry1Manual[63][iImageWidth - 1 - x] / realHeight));
            }
            for (int x = 0; x < iImageWidth; x++)
            {
                double X = dX * (0.5 + (iImageWidth / 2 - 1) - x);
                double Y = linePoint2[63][x];
                Vector3D vec = new Vector3D(X, Y, Z);
                mesh.Normals.Add(vec);
                mesh.Positions.Add(vec + orig);
                mesh.TextureCoordinates.Add(new Point(1.0 - 1.0 * x / (iImageWidth - 1), linePointArry2Manual[63][iImageWidth - 1 - x] / realHeight));
            }
            // Strip row 0 uses indices 0 to 511 (upper boundary), and row 1 uses 512 to 1023
            // (lower boundary).
            for (int x = 0; x < iImageWidth - 1; x++)
            {
                mesh.TriangleIndices.Add(0 * iImageWidth + x);
                mesh.TriangleIndices.Add(0 * iImageWidth + x + 1);
                mesh.TriangleIndices.Add(1 * iImageWidth + x + 1);

                mesh.TriangleIndices.Add(0 * iImageWidth + x);
                mesh.TriangleIndices.Add(1 * iImageWidth + x + 1);
                mesh.TriangleIndices.Add(1 * iImageWidth + x);
            }
            mesh.Positions.Add(new Point3D(0, 0, 0));
            mesh.Positions.Add(new Point3D(0, 0, 0));
            mesh.TextureCoordinates.Add(new Point(1, 1));
            mesh.Freeze();
            surface.Geometry = mesh;
            model.Model = surface;
            model3D.Children.Add(model);
            #endregion

            #region 添加闭合图形
            ModelUIElement3D model2 = new ModelUIElement3D();
            GeometryModel3D surface2 = new GeometryModel3D();
            MeshGeometry3D mesh2 = new MeshGeometry3D();
            DiffuseMaterial material2 = new DiffuseMaterial();
            ImageBrush image2 = new ImageBrush(ByteArrayToBitmapImage(BScanOriBuff[0]));

            material2.Brush = image2;
            surface2.Material = material2;

            surface2.BackMaterial = material2;

            double dAgl2 = 40.0 / 63;
            // Z = -20 meets row 0 of the surfaces. The texture is B-scan 0, and the triangles are
            // wound opposite to those of the Z = +20 wall.
            double Z2 = dAgl2 * -31.5;
            for (int x2 = 0; x2 < iImageWidth; x2++)
            {
                double X2 = dX * (0.5 + (iImageWidth / 2 - 1) - x2);
                double Y2 = linePoint[0][x2];
                Vector3D vec2 = new Vector3D(X2, Y2, Z2);
                mesh2.Normals.Add(vec2);
                mesh2.Positions.Add(vec2 + orig);
                mesh2.TextureCoordinates.Add(new Point(1.0 - 1.0 * (x2) / (iImageWidth - 1), linePointArry1Manual[0][iImageWidth - 1 - x2] / realHeight));
            }
            for (int x2 = 0; x2 < iImageWidth; x2++)
            {
                double X2 = dX * (0.5 + (iImageWidth / 2 - 1) - x2);
                double Y2 = linePoint2[0][x2];
                Vector3D vec2 = new Vector3D(X2, Y2, Z2);
                mesh2.Normals.Add(vec2);
                mesh2.Positions.Add(vec2 + orig);
                mesh2.TextureCoordinates.Add(new Point(1.0 - 1.0 * (x2) / (iImageWidth - 1), linePointArry2Manual[0][iImageWidth - 1 - x2] / realHeight));
            }


            for (int x2 = 0; x2 < iImageWidth - 1; x2++)
            {
                mesh2.TriangleIndices.Add(0 * iImageWidth + x2);
                mesh2.TriangleIndices.Add(0 * iImageWidth + x2 + 1 + iImageWidth);
                mesh2.TriangleIndices.Add(0 * iImageWidth + x2 + 1);

                mesh2.TriangleIndices.Add(0 * iImageWidth + x2);
                mesh2.TriangleIndices.Add(0 * iImageWidth + x2 + iImageWidth);
                mesh2.TriangleIndices.Add(0 * iImageWidth + x2 + 1 + iImageWidth);
            }
            mesh2.Positions.Add(new Point3D(0, 0, 0));
            mesh2.Positions.Add(new Point3D(0, 0, 0));
            mesh2.TextureCoordinates.Add(new Point(1, 1));
            mesh2.Freeze();
            surface2.Geometry = mesh2;
            model2.Model = surface2;
            model3D.Children.Add(model2);
            #endregion

            #region 添加闭合图形111
            ModelUIElement3D model4 = new ModelUIElement3D();
            GeometryModel3D surface4 = new GeometryModel3D();
            MeshGeometry3D mesh4 = new MeshGeometry3D();
            DiffuseMaterial material4 = new DiffuseMaterial();

            ImageBrush image4 = new ImageBrush(ByteArrayToBitmapImage(CScanOriBuff[0]));
            material4.Brush = image4;
            surface4.Material = material4;

            surface4.BackMaterial = material4;


            double dAgl4 = 40.0 / 63;

            double dX4 = 40.0 / (iImageWidth - 1);
            // X = -255.5 × dX ≈ -20, the edge at column 511, so heights come from ClinePoint[511];
            // the texture is cross-section 0.
            double X4 = dX4 * (-0.5 - (iImageWidth / 2 - 1));
            for (int z = 0; z < 64; z++)
            {
                // -0.5 + z - 31 equals z - 31.5, the same Z as the surface grid.
                double Z4 = dAgl4 * (-0.5 + z - 31);
                double Y4 = ClinePoint[511][z];
                Vector3D vec4 = new Vector3D(X4, Y4, Z4);
                mesh4.Normals.Add(vec4);
                mesh4.Positions.Add(vec4 + orig);
                // u runs from 1 at scan 0 to 0 at scan 63. v is the boundary row of column 0 at
                // scan 63 - z, divided by 768.
                mesh4.TextureCoordinates.Add(new Point(1.0 - (double)z / 63, ClinePointArry1Manual[0][63 - z] / realHeight));
            }
            for (int z = 0; z < 64; z++)
            {
                double Z4 = dAgl4 * (-0.5 + z - 31);
                double Y4 = ClinePoint2[511][z];
                Vector3D vec4 = new Vector3D(X4, Y4, Z4);
                mesh4.Normals.Add(vec4);
                mesh4.Positions.Add(vec4 + orig);
                mesh4.TextureCoordinates.Add(new Point(1.0 - (double)z / 63, ClinePointArry2Manual[0][63 - z] / realHeight));
            }

            for (int z = 0; z < 63; z++)
            {
                // Strip rows are 64 vertices long here: indices 0 to 63 are the upper boundary and
                // 64 to 127 the lower.
                mesh4.TriangleIndices.Add(0 * 64 + z + 0);
                mesh4.TriangleIndices.Add(0 * 64 + z + 64 + 1);
                mesh4.TriangleIndices.Add(0 * 64 + z + 1);

                mesh4.TriangleIndices.Add(0 * 64 + z + 0);
                mesh4.TriangleIndices.Add(0 * 64 + z + 64);
                mesh4.TriangleIndices.Add(0 * 64 + z + 64 + 1);
            }
            mesh4.Positions.Add(new Point3D(0, 0, 0));
            mesh4.Positions.Add(new Point3D(0, 0, 0));
            mesh4.TextureCoordinates.Add(new Point(1, 1));
            mesh4.Freeze();
            surface4.Geometry = mesh4;
            model4.Model = surface4;
            model3D.Children.Add(model4);//C-Scan扇
            #endregion

            #region 添加闭合图形222
            ModelUIElement3D model5 = new ModelUIElement3D();
            GeometryModel3D surface5 = new GeometryModel3D();
            MeshGeometry3D mesh5 = new MeshGeometry3D();
            DiffuseMaterial material5 = new DiffuseMaterial();

            ImageBrush image5 = new ImageBrush(ByteArrayToBitmapImage(CScanOriBuff[iImageWidth - 1]));
            material5.Brush = image5;
            surface5.Material = material5;

            surface5.BackMaterial = material5;


            double dAgl5 = 40.0 / 63;

            double dX5 = 40.0 / (iImageWidth - 1);
            // 510.5 - 255 = 255.5, so X ≈ +20, the edge at column 0. Heights come from
            // ClinePoint[0] and the texture from cross-section 511, and the triangles are wound
            // opposite to those of the other side wall.
            double X5 = dX5 * (510.5 - (iImageWidth / 2 - 1));
            for (int z = 0; z < 64; z++)
            {
                double Z5 = dAgl5 * (-0.5 + z - 31);
                double Y5 = ClinePoint[0][z];
                Vector3D vec5 = new Vector3D(X5, Y5, Z5);
                mesh5.Normals.Add(vec5);
                mesh5.Positions.Add(vec5 + orig);
                mesh5.TextureCoordinates.Add(new Point(1.0 - (double)z / 63, ClinePointArry1Manual[iImageWidth - 1][63 - z] / realHeight));
            }
            for (int z = 0; z < 64; z++)
            {
                double Z5 = dAgl5 * (-0.5 + z - 31);
                double Y5 = ClinePoint2[0][z];
                Vector3D vec5 = new Vector3D(X5, Y5, Z5);
                mesh5.Normals.Add(vec5);
                mesh5.Positions.Add(vec5 + orig);
                mesh5.TextureCoordinates.Add(new Point(1.0 - (double)z / 63, ClinePointArry2Manual[iImageWidth - 1][63 - z] / realHeight));
            }

            for (int z = 0; z < 63; z++)
            {
                mesh5.TriangleIndices.Add(0 * 64 + z + 0);
                mesh5.TriangleIndices.Add(0 * 64 + z + 1);
                mesh5.TriangleIndices.Add(0 * 64 + z + 64 + 1);

                mesh5.TriangleIndices.Add(0 * 64 + z + 0);
                mesh5.TriangleIndices.Add(0 * 64 + z + 64 + 1);
                mesh5.TriangleIndices.Add(0 * 64 + z + 64);
            }
            mesh5.Positions.Add(new Point3D(0, 0, 0));
            mesh5.Positions.Add(new Point3D(0, 0, 0));
            mesh5.TextureCoordinates.Add(new Point(1, 1));
            mesh5.Freeze();
            surface5.Geometry = mesh5;
            model5.Model = surface5;
            model3D.Children.Add(model5);//C-Scan扇
            #endregion
            #endregion
        }

        /// <summary>
        /// Appends one triangle's three vertex indices to the mesh; their order decides which side
        /// is the front.
        /// </summary>
        private void CreateTriangle(MeshGeometry3D mg, int index0, int index1, int index2)
        {
            mg.TriangleIndices.Add(index0);
            mg.TriangleIndices.Add(index1);
            mg.TriangleIndices.Add(index2);
        }

        /// <summary>
        /// Decodes encoded image bytes, such as a whole BMP with its prefix. OnLoad decodes during
        /// EndInit, so the stream can be disposed on return. Freeze makes the result immutable and
        /// usable from other threads.
        /// </summary>
        public static BitmapImage ByteArrayToBitmapImage(byte[] array)
        {
            using (var ms = new MemoryStream(array))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Brightens dark pixels of buffin in place, then writes a min-max stretched, vertically
        /// flipped copy of those pixels into buffout at the same offset. Values up to 50 are
        /// multiplied by 5, so 50 becomes 250 and nothing passes 255; larger values stay as they
        /// are. The brightening pass uses fixed sizes of 64 rows, iImageWidth columns and a 1078
        /// offset, while the stretch uses lenH, lenW and offset.
        /// </summary>
        public void norEnface(byte[] buffin, byte[] buffout, int lenH, int lenW, int offset)
        {
            for (int z = 0; z < 64; z++)
            {
                for (int x = 0; x < iImageWidth; x++)
                {
                    if (buffin[1078 + z * iImageWidth + x] > 50)
                    {
                        buffin[1078 + z * iImageWidth + x] = buffin[1078 + z * iImageWidth + x];
                    }
                    else
                    {
                        buffin[1078 + z * iImageWidth + x] = (byte)((buffin[1078 + z * iImageWidth + x]) * 5);
                    }
                }
            }

            byte maxvalue = 0;		//定义图像的最大值、最小值
            byte minvalue = 255;
            float bt;
            int i, j;
            for (i = 0; i < lenH; i++)
            {
                for (j = 0; j < lenW; j++)
                {
                    if (buffin[i * lenW + j + offset] > maxvalue)	//获取图像的最大和最小值
                    {
                        maxvalue = buffin[i * lenW + j + offset];
                    }
                    if (buffin[i * lenW + j + offset] < minvalue)
                    {
                        minvalue = buffin[i * lenW + j + offset];
                    }
                }
            }
            for (i = 0; i < lenH; i++)
            {
                for (j = 0; j < lenW; j++)
                {
                    // When every pixel is equal the range is zero; breaking out of each row then
                    // leaves buffout's pixel bytes unwritten.
                    if (maxvalue - minvalue == 0)	//如果图像没有计数
                    {
                        break;
                    }
                    // Stretches the range, then subtracts 255 * min / range. For example, min 10
                    // and max 210 give 0 for a pixel of 10 and 255 for 210. Values above 255 are
                    // clamped.
                    bt = buffin[i * lenW + j + offset] * 255.0f / (maxvalue - minvalue) - 255 * minvalue / (maxvalue - minvalue);
                    if (bt > 255)
                    {
                        bt = 255;
                    }
                    // Row i goes to row lenH - 1 - i, so the image is flipped top to bottom.
                    buffout[(lenH - i - 1) * lenW + j + offset] = (byte)bt;
                }
            }

        }

        #region dll

        /// <summary>
        /// Native memcpy, used by CreateGray8ImageFromByte to copy one row at a time from the
        /// pinned array into the bitmap back buffer.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int memcpy(byte* dst, byte* src, int count);

        /// <summary>
        /// Fills a 1078-byte 8-bit BMP prefix for an image of imgHeight rows and imgWidth columns.
        /// </summary>
        [DllImport("opencvUsb30.dll", EntryPoint = "bmpHeadAcq")]
        public static extern void bmpHeadAcq(byte[] buffImgHead, int imgHeight, int imgWidth);

        #endregion
    }
}
