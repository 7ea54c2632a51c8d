/*
 * Computes a two-channel frequency response. Both sample arrays are zero-padded to a power of two
 * and have their means removed. Each is run through an in-place radix-2 FFT, then cut and scaled
 * by DataCorrection. The two spectra are divided bin by bin, second over first, into a dB
 * amplitude list and a phase list in degrees. Frequency builds a separate axis of bin frequencies,
 * and MovingAverage is an independent centred smoothing filter.
 */
using System.Collections.Generic;

namespace ServoMechanicalProperties
{
    /// <summary>
    /// 快速傅里叶变换
    /// 双通道
    /// </summary>
    internal class FFT
    {
        private class Complex
        {
            public double R;
            public double I;
        }

        //复数除法
        static Complex complex_division(Complex a, Complex b)
        {
            // Multiplies a by the conjugate of b and divides by |b|², e.g. (1+2i)/(1+1i) gives
            // R=(1+2)/2=1.5 and I=(2−1)/2=0.5; a zero b gives NaN or infinity under double
            // arithmetic rather than an exception.
            Complex c = new Complex
            {
                R = (a.R * b.R + a.I * b.I) / (System.Math.Pow(b.R, 2) + System.Math.Pow(b.I, 2)),
                I = (a.I * b.R - a.R * b.I) / (System.Math.Pow(b.R, 2) + System.Math.Pow(b.I, 2))
            };

            return c;
        }
        //复数相乘
        static Complex Diexing_operator(Complex a, Complex b)
        {
            Complex c = new Complex
            {
                R = a.R * b.R - a.I * b.I,
                I = a.R * b.I + a.I * b.R
            };
            return c;
        }

        //取频率
        public static List<double> Frequency(double freq)
        {
            List<double> frequency = new List<double>();
            // Fixed 2048 points spaced freq/4096, independent of any input length; with freq 4000
            // the step is about 0.977 and entry 2047 rounds to 1999.023.
            int length = 2048;
            for (int i = 0; i < length; i++)
            {
                double f = i * freq / 4096;
                frequency.Add(System.Math.Round(f, 3));
            }
            return frequency;
        }

        //快速傅里叶算法
        static Complex[] DataAlgorithm_FFT(Complex[] xin, int fftN)
        {
            // In-place iterative radix-2 decimation-in-time FFT; fftN must be a power of two of at
            // least 2, xin must hold at least fftN elements, and the same array is returned.
            int i, j, k;
            int l = 0, IP;
            Complex u = new Complex();
            Complex w = new Complex();
            Complex t = new Complex();
            int N2 = fftN / 2;
            int M = fftN - 1;
            // Bit-reversal reordering: l is the bit-reversed index of i, advanced by carrying down
            // from the top bit; for fftN=8 it swaps 1 with 4 and 3 with 6, and the i<l test swaps
            // each pair once.
            for (i = 0; i < M; i++)     /*重排顺序*/
            {
                if (i < l)
                {
                    t = xin[l];
                    xin[l] = xin[i];
                    xin[i] = t;
                }
                k = N2;
                while (k <= l)
                {
                    l -= k;
                    k /= 2;
                }
                l += k;
            }
            int L1 = fftN;
            int NM = 1;
            // NM becomes log2(fftN): for 8, L1 goes 4, 2, 1 and NM ends at 3.
            while ((L1 = L1 / 2) != 1)
            {
                NM = NM + 1;
            }
            for (L1 = 1; L1 <= NM; L1++)
            {
                // Stage L1 merges blocks of N1=2^L1 points; w is e^(−iπ/N2_1) and u steps through
                // its powers, one per offset j.
                int N1 = 2 << (L1 - 1);
                int N2_1 = N1 / 2;
                u.R = 1.0;
                u.I = 0.0;
                w.R = System.Math.Cos(System.Math.PI / N2_1);
                w.I = -System.Math.Sin(System.Math.PI / N2_1);
                for (j = 0; j <= N2_1 - 1; j++)
                {
                    for (i = j; i <= fftN - 1; i = i + N1)
                    {
                        IP = i + N2_1;
                        t = Diexing_operator(xin[IP], u);
                        // x[IP] is written before x[i], so both results use the old x[i]:
                        // x[IP]=x[i]−u·x[IP], x[i]=x[i]+u·x[IP].
                        xin[IP].R = xin[i].R - t.R;
                        xin[IP].I = xin[i].I - t.I;
                        xin[i].R = xin[i].R + t.R;
                        xin[i].I = xin[i].I + t.I;
                    }
                    u = Diexing_operator(u, w);
                }
            }
            return xin;
        }
        /*求序列sz的均值，结果的每个值都是该均值*/
        static double[] YW_to_Mean(IList<double> sz)
        {
            // Every element holds the average of sz, so subtracting it removes the DC level.
            int total = sz.Count;
            double[] mean = new double[total];
            double average = System.Linq.Enumerable.Average(sz);
            for (int i = 0; i < total; i++)
            {
                mean[i] = average;
            }
            return mean;
        }
        /*将一维序列作为复数实数部分变成二维复序列*/
        static Complex[] YW_to_ComplexYW(IList<double> sz)
        {
            int count = sz.Count;
            Complex[] re = new Complex[count];
            for (int i = 0; i < count; i++)
            {
                Complex a = new Complex
                {
                    R = sz[i],
                    I = 0.0
                };
                re[i] = a;
            }
            return re;
        }

        //快速傅里叶变换
        public static List<List<double>> DataProcessing_FFT(double[] data1, double[] data2)
        {
            // Taken before padding, so the output has at most half the original sample count.
            int half_total = data1.Length / 2;//取一半的数据做 fft
            double a = System.Math.Log(data1.Length, 2);
            int m = (int)System.Math.Floor(a);
            // E.g. 3000 samples: log2 is about 11.55, m=11, 2048<3000, so m becomes 12 and both
            // arrays grow to 4096 with zeros; when data1 is already a power of two, data2 is not
            // resized and must be at least as long.
            if ((int)System.Math.Pow(2, m) < data1.Length)//如果2的次方小于现有数据长度，则m+1
            {
                m = m + 1;
                System.Array.Resize(ref data1, (int)System.Math.Pow(2, m));
                System.Array.Resize(ref data2, (int)System.Math.Pow(2, m));
            }
            int fftN = (int)System.Math.Pow(2, m);
            int length = data1.Length;

            double[] sample_SignalBUf1 = new double[length];
            double[] sample_SignalBUf2 = new double[length];

            for (int i = 0; i < length; i++)
            {
                sample_SignalBUf1[i] = data1[i];
                sample_SignalBUf2[i] = data2[i];
            }
            // Means are taken over the padded length, zero padding included.
            double[] mean1 = YW_to_Mean(sample_SignalBUf1);
            double[] mean2 = YW_to_Mean(sample_SignalBUf2);
            for (int i = 0; i < length; i++)
            {
                // Each channel loses its mean, so bin 0 of its spectrum is zero.
                sample_SignalBUf1[i] = sample_SignalBUf1[i] - mean1[i];
                sample_SignalBUf2[i] = sample_SignalBUf2[i] - mean2[i];
            }
            Complex[] sample_ComplexSignalBUf1 = YW_to_ComplexYW(sample_SignalBUf1);
            Complex[] sample_ComplexSignalBUf2 = YW_to_ComplexYW(sample_SignalBUf2);
            sample_ComplexSignalBUf1 = DataAlgorithm_FFT(sample_ComplexSignalBUf1, fftN);
            sample_ComplexSignalBUf2 = DataAlgorithm_FFT(sample_ComplexSignalBUf2, fftN);
            // Each spectrum is cut to its first N/2 bins and scaled by 2/N; the real and imaginary
            // parts keep their signs, so the phase survives. Both channels go through the same
            // correction.
            DataCorrection(ref sample_ComplexSignalBUf1);              //数据校正
            DataCorrection(ref sample_ComplexSignalBUf2);              //数据校正

            List<List<double>> amp_pha = new List<List<double>>();
            List<double> amp = new List<double>();
            List<double> pha = new List<double>();
            for (int i = 0; i < sample_ComplexSignalBUf1.Length && i < half_total; i++)
            {
                // Amplitude is 10·log10(|H|²), i.e. 20·log10|H|, so a ratio of 10 gives 20 dB;
                // phase comes from Atan2, in degrees between −180 and 180.
                Complex complex = complex_division(sample_ComplexSignalBUf2[i], sample_ComplexSignalBUf1[i]);
                amp.Add(10 * System.Math.Log10(System.Math.Pow(complex.R, 2) + System.Math.Pow(complex.I, 2)));
                pha.Add(System.Math.Atan2(complex.I, complex.R) / System.Math.PI * 180);
            }
            amp_pha.Add(amp);
            amp_pha.Add(pha);
            return amp_pha;
        }

        //数据移动平均滤波
        public static IEnumerable<double> MovingAverage(double[] data, int span)
        {
            int k;
            // Half-width k; an even span drops by one to stay odd, e.g. 4 becomes 3 with k=1;
            // throws unless data is longer than the adjusted span.
            if (span % 2 == 1)
            {
                k = (span - 1) / 2;
            }
            else
            {
                span = span - 1;
                k = (span - 1) / 2;
            }
            double[] result = new double[data.Length];
            if (data.Length > span)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Near both ends the window shrinks symmetrically: span 5 over 10 points
                    // averages data[0] alone at 0, data[0..2] at 1, five points for 2 to 7,
                    // data[7..9] at 8 and data[9] alone at 9.
                    if (i < k)
                    {
                        result[i] = 0;
                        for (int j = -i; j < i + 1; j++)
                        {
                            // Only this branch replaces NaN, writing 0 back into the input array,
                            // which later windows then read.
                            if (double.IsNaN(data[i + j]))
                                data[i + j] = 0;
                            result[i] += data[i + j];
                        }
                        result[i] = result[i] / (2 * i + 1);
                    }
                    else if (i >= k && data.Length - i > k)
                    {
                        result[i] = 0;
                        for (int j = -k; j < k + 1; j++)
                        {
                            result[i] += data[i + j];
                        }
                        result[i] = result[i] / span;
                    }


                    else
                    {
                        result[i] = 0;
                        int k2 = data.Length - i - 1;
                        for (int j = -k2; j < k2 + 1; j++)
                        {
                            result[i] += data[i + j];
                        }
                        result[i] = result[i] / (2 * k2 + 1);
                    }
                }
            }
            else
                throw new System.ArgumentException("span is bigger than data's count");
            return result;
        }

        //数据修正
        static void DataCorrection(ref Complex[] data)
        {
            double[] re = new double[data.Length];
            double[] im = new double[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                re[i] = data[i].R;
                im[i] = data[i].I;
            }
            int length = re.Length;
            int total = length / 2;
            double[] mathadjor_re = new double[total];
            double[] mathadjor_im = new double[total];
            for (int i = 0; i < total; i++)
            {
                // total is N/2, e.g. 2048 for a 4096-point transform.
                mathadjor_re[i] = re[i] / total;//除以N/2，修正FFT值的大小
                mathadjor_im[i] = im[i] / total;//除以N/2，修正FFT值的大小
            }
            re = mathadjor_re;
            im = mathadjor_im;
            Complex[] results = new Complex[re.Length];
            for (int i = 0; i < re.Length; i++)
            {
                Complex c = new Complex { R = re[i], I = im[i] };
                results[i] = c;
            }
            // Through ref the caller's variable now points at this shorter array of new objects.
            data = results;
        }
    }
}
