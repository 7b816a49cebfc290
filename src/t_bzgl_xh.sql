create table t_bzgl_xh
(
    P_XH_NAME varchar2(50) primary key,
    C_XH_VALUE number(10),
    C_XH_BZ varchar2(50)
)
