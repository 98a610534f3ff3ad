// DetectorDLL: 2枚のフレーム画像の差分から流れ星を検出するネイティブライブラリ。
// Detector.cs から P/Invoke (DllImport("DetectorDLL"), cdecl, UTF-16 文字列) で呼び出される。

#include <opencv2/core.hpp>
#include <opencv2/imgcodecs.hpp>
#include <opencv2/imgproc.hpp>

#include <algorithm>
#include <string>
#include <vector>

/// 検出に用いる閾値。DetectOptions.cs と同じ並びの3つの double。
struct DetectOptions
{
    double binary_th;
    double S_th;
    double aspect_th;
};

enum
{
    D_NOT_DETECTED = 0,
    D_DETECTED = 1,
    D_UNKNOWN_ERROR = -1,
    D_INFILE_CANNOT_OPEN = -2,
    D_OUTFILE_CANNOT_OPEN = -3
};

/// UTF-16 のパスを UTF-8 に変換する。'\' はフォルダの区切りとして '/' にする。
static std::string ToPath(const char16_t* s)
{
    std::string out;
    for (; *s; s++)
    {
        char32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        }
        if (c == '\\')
        {
            out += '/';
        }
        else if (c < 0x80)
        {
            out += (char)c;
        }
        else if (c < 0x800)
        {
            out += (char)(0xC0 | (c >> 6));
            out += (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out += (char)(0xE0 | (c >> 12));
            out += (char)(0x80 | ((c >> 6) & 0x3F));
            out += (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out += (char)(0xF0 | (c >> 18));
            out += (char)(0x80 | ((c >> 12) & 0x3F));
            out += (char)(0x80 | ((c >> 6) & 0x3F));
            out += (char)(0x80 | (c & 0x3F));
        }
    }
    return out;
}

/// file1 (ベース) から file2 (検査対象) で明るくなった部分を2値化し、細長い領域があれば流れ星とみなして
/// 2値化画像を result_file に PNG で書き出す。mask_file が null か空ならマスクなし。
extern "C" int DetectDifference(const char16_t* file1, const char16_t* file2, const char16_t* mask_file,
                                const char16_t* result_file, DetectOptions* opt)
{
    try
    {
        cv::Mat base = cv::imread(ToPath(file1), cv::IMREAD_GRAYSCALE);
        cv::Mat check = cv::imread(ToPath(file2), cv::IMREAD_GRAYSCALE);
        if (base.empty() || check.empty())
        {
            return D_INFILE_CANNOT_OPEN;
        }
        if (base.size() != check.size())
        {
            return D_UNKNOWN_ERROR;
        }

        // 明るくなった部分だけを残す (uchar の引き算は 0 で飽和する)
        cv::Mat diff;
        cv::subtract(check, base, diff);

        if (mask_file != nullptr && *mask_file != 0)
        {
            cv::Mat mask = cv::imread(ToPath(mask_file), cv::IMREAD_GRAYSCALE);
            if (mask.empty())
            {
                return D_INFILE_CANNOT_OPEN;
            }
            if (mask.size() != diff.size())
            {
                return D_UNKNOWN_ERROR;
            }
            diff.setTo(0, mask == 0);
        }

        cv::Mat binary;
        cv::threshold(diff, binary, opt->binary_th * 255, 255, cv::THRESH_BINARY);

        cv::Mat labels, stats, centroids;
        int count = cv::connectedComponentsWithStats(binary, labels, stats, centroids, 8);
        double minArea = opt->S_th * binary.cols * binary.rows;

        // 面積が閾値以上の領域だけ画素を集める (ラベル 0 は背景)
        std::vector<std::vector<cv::Point>> regions(count);
        for (int y = 0; y < labels.rows; y++)
        {
            for (int x = 0; x < labels.cols; x++)
            {
                int label = labels.at<int>(y, x);
                if (label > 0 && stats.at<int>(label, cv::CC_STAT_AREA) >= minArea)
                {
                    regions[label].push_back(cv::Point(x, y));
                }
            }
        }

        bool detected = false;
        for (const std::vector<cv::Point>& region : regions)
        {
            if (region.empty())
            {
                continue;
            }
            // 辺の長さは画素数で数える (1画素は 1 × 1)
            cv::Size2f size = cv::minAreaRect(region).size;
            double shortSide = std::min(size.width, size.height) + 1;
            double longSide = std::max(size.width, size.height) + 1;
            if (shortSide / longSide <= opt->aspect_th)
            {
                detected = true;
                break;
            }
        }

        if (!detected)
        {
            return D_NOT_DETECTED;
        }

        if (!cv::imwrite(ToPath(result_file), binary))
        {
            return D_OUTFILE_CANNOT_OPEN;
        }
        return D_DETECTED;
    }
    catch (...)
    {
        return D_UNKNOWN_ERROR;
    }
}
