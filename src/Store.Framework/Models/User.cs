using FreeSql.DataAnnotations;

namespace Store.Framework.Models;

/// <summary>
/// 系统用户表
/// </summary>
public class User
{
    /// <summary>
    /// 自增主键
    /// <br />
    /// </summary>
    [Column(Name = "id", IsPrimary = true, IsIdentity = true)]
    public int Id { get; set; }

    /// <summary>
    /// 用户昵称(说明文字)
    /// <br />
    /// </summary>
    [Column(Name = "nick_name", DbType = "varchar(50)")]
    public string? NickName { get; set; }

    /// <summary>
    /// 用户登录名
    /// <br />
    /// </summary>
    [Column(Name = "user_name", DbType = "varchar(20)")]
    public string? UserName { get; set; }

    /// <summary>
    /// 登录密码(MD5)
    /// <br />
    /// </summary>
    [Column(Name = "password", DbType = "varchar(32)")]
    public string? Password { get; set; }

    /// <summary>
    /// 身份证号码
    /// <br />
    /// </summary>
    [Column(Name = "card_id", DbType = "varchar(50)")]
    public string? CardId { get; set; }

    /// <summary>
    /// 直线上派用户名
    /// <br />
    /// </summary>
    [Column(Name = "parent_user_name", DbType = "varchar(20)")]
    public string? ParentUserName { get; set; }

    /// <summary>
    /// OEM代码号
    /// <br />
    /// </summary>
    [Column(Name = "oem_id", DbType = "varchar(20)")]
    public string? OemId { get; set; }

    /// <summary>
    /// 手机电话
    /// <br />
    /// </summary>
    [Column(Name = "mobile", DbType = "varchar(20)")]
    public string? Mobile { get; set; }

    /// <summary>
    /// 添加时间
    /// <br />
    /// </summary>
    [Column(Name = "add_time")]
    public DateTime? AddTime { get; set; }

    /// <summary>
    /// 最后修改时间
    /// <br />
    /// </summary>
    [Column(Name = "mdy_time")]
    public DateTime? MdyTime { get; set; }

    /// <summary>
    /// 单位名称
    /// <br />
    /// </summary>
    [Column(Name = "company_name", DbType = "varchar(50)")]
    public string? CompanyName { get; set; }

    /// <summary>
    /// 备注
    /// <br />
    /// </summary>
    [Column(Name = "notes", DbType = "varchar(50)")]
    public string? Notes { get; set; }

    /// <summary>
    /// 管理员级别
    /// <br />
    /// </summary>
    [Column(Name = "sa_level")]
    public short SaLevel { get; set; }

    /// <summary>
    /// 保留
    /// <br />
    /// </summary>
    [Column(Name = "authority", DbType = "varchar(255)")]
    public string? Authority { get; set; }

    /// <summary>
    /// 禁止访问的页面
    /// <br />
    /// </summary>
    [Column(Name = "forbidden_page", DbType = "varchar(500)")]
    public string? ForbiddenPage { get; set; }

    /// <summary>
    /// 累计充值现金
    /// <br />
    /// </summary>
    [Column(Name = "recharge_points_total", DbType = "decimal(10,2)")]
    public decimal? RechargePointsTotal { get; set; }

    /// <summary>
    /// 用户级别
    /// <br />
    /// </summary>
    [Column(Name = "group_id")]
    public byte GroupId { get; set; } = 10;

    /// <summary>
    /// 现有代币
    /// <br />
    /// </summary>
    [Column(Name = "points", DbType = "decimal(10,2)")]
    public decimal Points { get; set; } = 0.00M;

    /// <summary>
    /// 每月购物代币
    /// <br />
    /// </summary>
    [Column(Name = "shop_points_per_month")]
    public int ShopPointsPerMonth { get; set; } = 30;

    /// <summary>
    /// 现有余额
    /// <br />
    /// </summary>
    [Column(Name = "balance", DbType = "decimal(10,2)")]
    public decimal? Balance { get; set; } = 0.00M;

    /// <summary>
    /// 累计充值代币
    /// <br />
    /// </summary>
    [Column(Name = "recharge_amount_total", DbType = "decimal(10,2)")]
    public decimal? RechargeAmountTotal { get; set; } = 0.00M;

    /// <summary>
    /// 每单邮费
    /// <br />
    /// </summary>
    [Column(Name = "postage_per_order", DbType = "decimal(10,2)")]
    public decimal? PostagePerOrder { get; set; } = 2.20M;
}
